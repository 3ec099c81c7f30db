using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.DTO;

namespace Zenmevo.Webfeel.Models.Turnos.Orders
{
    /// <summary>Los tipos de orden: cada uno es el tipo (ActTypeID) del acto que guarda la orden.</summary>
    public enum OrderType { Derivacion = 106371, OrdenGenerica = 106380, OrdenLaboratorio = ActType.OrdenLaboratorio, Receta = 106382, Indicacion = 106383 }

    /// <summary>Una orden médica del paciente (PacienteID) firmada por el profesional (AgendableID); NroOrden es su código EAN-13
    /// y PDFPath el nombre de su PDF en la carpeta PDFPath.</summary>
    public class Order
    {
        public string ActID { get; set; }
        public string NroOrden { get; set; }
        public string PDFPath { get; set; }
        public string Base64Pdf { get; set; }
        public DateTime? Fecha { get; set; }
        public int PacienteID { get; set; }
        public Paciente Paciente { get; set; }
        /// <summary>Los datos del paciente tal como los trae un sistema externo; prevalecen sobre los del padrón.</summary>
        public PacienteExterno PacienteExterno { get; set; }
        public int AgendableID { get; set; }
        public Agendable Agendable { get; set; }
        public string Observacion { get; set; }
        public bool? CodificarDatosPersonales { get; set; }
    }

    public class PacienteExterno
    {
        public string Name { get; set; }
        public string SurNames { get; set; }
        public string ObraSocial { get; set; }
        public string Plan { get; set; }
        public string NroAfiliado { get; set; }
    }

    public class GenericOrder : Order
    {
        public List<Service> Practicas { get; set; } = new List<Service>();
    }

    public class OrderLaboratorio : Order
    {
        public List<Analisis> Analisis { get; set; } = new List<Analisis>();
    }

    public class Derivacion : Order
    {
        public int? AgendableDerivadoID { get; set; }
        public Agendable AgendableDerivado { get; set; }
        public string Motivo { get; set; }
    }

    public class Receta : Order
    {
        public List<MedicationIndication> Medicamentos { get; set; } = new List<MedicationIndication>();
        public bool TieneDuplicado { get; set; }
        /// <summary>El código de barras (Code 128) del número de orden, como data URI JPEG.</summary>
        public string Barcode64 { get; set; }
    }

    public class Indicacion : Order
    {
        public List<MedicationIndication> Medicamentos { get; set; } = new List<MedicationIndication>();
    }

    /// <summary>Un análisis de laboratorio del catálogo (tabla Analisis).</summary>
    public class Analisis
    {
        public int ID { get; set; }
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>Lo que muestra la verificación pública de una orden: quiénes participan, su vencimiento y si sigue vigente.</summary>
    public class OrderParticipationDTO
    {
        public string ActID { get; set; }
        public string ParentActID { get; set; }
        public string NroOrden { get; set; }
        public OrderType OrderType { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime FechaVencimiento { get; set; }
        public bool Vigente { get; set; }
        public string Paciente { get; set; }
        public string Documento { get; set; }
        public string Profesional { get; set; }
        public string Matricula { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models
{
    /// <summary>Una práctica (prestación) pedida en una orden.</summary>
    public class Service
    {
        public int ServiceID { get; set; }
        public string Name { get; set; }
    }

    public partial class ActType
    {
        public const int OrdenLaboratorio = 106381;
    }

    /// <summary>Los tipos de relación entre actos que usan las órdenes (ActRelation.RelationTypeID).</summary>
    public enum ActesRelationType { Modelo = 3 }

    /// <summary>Cómo participa un rol en un acto (Participation.ParticipationType).</summary>
    public enum ParticipacionTipo { Paciente = 10, PacienteFamiliar = 11, EmisorConsulta = 998 }

    public enum EntityTypes { Sede = 994 }

    /// <summary>Un pedido de envío de una receta a Farmalink.</summary>
    public class FarmalinkDTO
    {
        public int ActID { get; set; }
        public int IdSede { get; set; }
        public string NroReceta { get; set; }
        public bool EsDiabeticos { get; set; }
        public List<Medicament> Medicaments { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.DTO
{
    /// <summary>Un medicamento de una receta o indicación.</summary>
    public class MedicationIndication
    {
        public string TradeName { get; set; }
        public string GenericName { get; set; }
        public int Quantity { get; set; }
        public bool ProlongedTreatment { get; set; }
        public string Indications { get; set; }
    }
}

namespace Zenmevo.Webfeel.Application.Repositories
{
    public static class DBHelper
    {
        public enum ActType { OT = 106380 }
    }
}
