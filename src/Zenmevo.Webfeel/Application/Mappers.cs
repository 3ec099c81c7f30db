using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application
{
    public partial class AppConfig
    {
        /// <summary>Completan los modelos con los datos de su XML.</summary>
        public static partial class Mappers
        {
            public static Cobertura CoberturaParseXML(Cobertura cobertura)
            {
                cobertura?.ReadXml();
                return cobertura;
            }
        }
    }
}
