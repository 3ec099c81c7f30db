using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application
{
    public partial class AppConfig
    {
        /// <summary>Pasan a las propiedades de cada modelo los datos que su rol guarda en el XML.</summary>
        public static class Mappers
        {
            public static Usuario UsuarioParseXML(Usuario usuario)
            {
                usuario?.ReadXml();
                return usuario;
            }
        }
    }
}
