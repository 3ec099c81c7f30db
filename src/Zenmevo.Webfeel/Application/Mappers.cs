using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application
{
    public partial class AppConfig
    {
        /// <summary>Pasan a las propiedades de cada modelo los datos que su rol guarda en el XML.</summary>
        public static partial class Mappers
        {
            public static Usuario UsuarioParseXML(Usuario usuario)
            {
                usuario?.ReadXml();
                return usuario;
            }

            public static Cobertura CoberturaParseXML(Cobertura cobertura)
            {
                cobertura?.ReadXml();
                return cobertura;
            }
        }
    }
}
