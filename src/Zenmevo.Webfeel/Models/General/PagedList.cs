using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.General
{
    /// <summary>Una página de resultados y el total de resultados de la búsqueda.</summary>
    public class PagedList<T>
    {
        public int Total { get; set; }
        public List<T> Items { get; set; }
    }
}
