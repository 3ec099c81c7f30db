/*
 * Data carriers between the hub client and its callers. ProfesionalDto holds the mapped FHIR
 * values, and HubSisaResponse with its registration list is the shape both hub lookups return,
 * marked 'OK' or 'NO_ENCONTRADO'.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenmevo.PrestadoresAPI.Clients
{
    public class ProfesionalDto
    {
        /// <summary>
        /// Empty-string defaults mean that fields the mapper never sets read as empty rather than
        /// null.
        /// </summary>
        public string Apellido { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string NombreCompleto { get; set; } = string.Empty;
        public string CodigoREFEPS { get; set; } = string.Empty;
        public string MatriculaNacional { get; set; } = string.Empty;
        public string MatriculaProvincial { get; set; } = string.Empty;
    }

    public class HubSisaResponse
    {
        public string resultado { get; set; }
        public HubMatriculas matriculas { get; set; }
        public string codigo { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }

        public string mensaje { get; set; }

        /// <summary>
        /// Only a null detalle gets the default text, so an empty string is kept as the message;
        /// matriculas is an empty list rather than null.
        /// </summary>
        public static HubSisaResponse NoEncontrado(string detalle = null)
        {
            return new HubSisaResponse
            {
                resultado = "NO_ENCONTRADO",
                mensaje = detalle ?? "El profesional no fue encontrado en el hub de interoperabilidad.",
                matriculas = new HubMatriculas { Items = new List<HubMatricula>() }
            };
        }
    }

    public class HubMatriculas
    {
        /// <summary>
        /// Newtonsoft reads and writes this list under the key 'matricula' through
        /// SingleOrArrayConverter.
        /// </summary>
        [JsonProperty("matricula")]
        [JsonConverter(typeof(SingleOrArrayConverter<HubMatricula>))]
        public List<HubMatricula> Items { get; set; } = new List<HubMatricula>();
    }

    public class HubMatricula
    {
        public string matricula { get; set; }
        public string tipo { get; set; }
    }
}
