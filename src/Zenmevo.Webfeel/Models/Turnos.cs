using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class ReglaAplicada
    {
        public string Mensaje { get; set; }
    }

    /// <summary>Una o más reglas de turnos impiden la operación; la API devuelve el mensaje de la primera.</summary>
    public class ReglaBusinessException : Exception
    {
        public ReglaBusinessException(List<ReglaAplicada> reglasAplicadas) : base(reglasAplicadas.Count > 0 ? reglasAplicadas[0].Mensaje : null)
        {
            ReglasAplicadas = reglasAplicadas;
        }

        public List<ReglaAplicada> ReglasAplicadas { get; }
    }
}

namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    /// <summary>Reglas que aplican a una cita.</summary>
    public class ReglasCitaDTO
    {
        public int CitaID { get; set; }
        public List<Regla> Reglas { get; set; }
    }
}
