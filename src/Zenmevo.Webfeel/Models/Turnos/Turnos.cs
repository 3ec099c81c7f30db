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

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Un lugar de la sede: un consultorio, una recepción o un puesto de recepción.</summary>
    public class EspacioFisico
    {
        public int ID { get; set; }
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
        public string Tipo { get; set; }
        /// <summary>De un puesto: la recepción a la que pertenece; de una recepción: sus puestos.</summary>
        public int? IDRecepcion { get; set; }
        public List<EspacioFisico> Puestos { get; set; }
    }

    /// <summary>Los espacios físicos de una sede, por tipo.</summary>
    public class EspacioFisicoRecepPuesto
    {
        public List<EspacioFisico> Consultorios { get; set; }
        public List<EspacioFisico> Recepciones { get; set; }
        public List<EspacioFisico> Puestos { get; set; }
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
