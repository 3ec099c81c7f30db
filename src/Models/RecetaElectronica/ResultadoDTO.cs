/*
 * A result envelope with lowercase property names; estado uses the Estado type imported from
 * Resultado through using static, and cantidad is nullable, so a count can be absent.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Application;
using static Zenmevo.Webfeel.Application.Resultado;

namespace Zenmevo.PrestadoresAPI.Models.RecetaElectronica
{
    public class ResultadoDTO
    {
        public bool success { get; set; }
        public string mensaje { get; set; }
        public List<string> mensajes { get; set; }
        public int? cantidad { get; set; }
        public object contenido { get; set; }
        public Estado estado { get; set; }
    }
}
