/*
 * Holds a header and text plus ExtraFields, a string-keyed map whose values may be any object and
 * which stays null until assigned.
 */
using System.Collections.Generic;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class GenericForm
    {
        public string Header { get; set; }

        public string Text { get; set; }

        public Dictionary<string, object> ExtraFields { get; set; }
    }
}
