using System.Linq;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Application
{
    public partial class AppConfig
    {
        /// <summary>Pasajes entre los roles leídos de la base y los modelos de cada rol.</summary>
        public static partial class Mappers
        {
            /// <summary>El rol Usuario como Usuario, con sus datos (alias, e-mail, clave) leídos del XML.</summary>
            public static Usuario Usuario(PersonRole role)
            {
                // A null role maps to null.
                if (role == null) return null;
                var usuario = new Usuario();
                // The PropertyInfo objects come from PersonRole, so SetValue only works if Usuario
                // is a PersonRole. Usuario fields outside PersonRole stay at their defaults until
                // ReadXml runs.
                foreach (var property in typeof(PersonRole).GetProperties().Where(p => p.CanWrite))
                    property.SetValue(usuario, property.GetValue(role));
                usuario.ReadXml();
                return usuario;
            }

            /// <summary>
            /// The same instance is parsed in place and returned. Null stays null.
            /// </summary>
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
