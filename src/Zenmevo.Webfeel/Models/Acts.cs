using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>El modo de un acto (HL7): hoy sólo actos ocurridos.</summary>
    public enum ActMoodType { EventOccurrence = 10 }

    public partial class ActType
    {
        public int ActTypeID { get; set; }
        public string ActTypeDesc { get; set; }
        public int? RendererType { get; set; }
        public string ActTypePathJson { get; set; }
        /// <summary>El XSD (en la carpeta de esquemas) contra el que se escriben los actos de este tipo.</summary>
        public string ActTypeSchema { get; set; }
    }

    public class Participation
    {
        public string ActID { get; set; }
        public int EntRoleID { get; set; }
        public int ParticipationType { get; set; }
    }

    /// <summary>Los tipos de ActRelation que usa la historia clínica.</summary>
    public static class ActRelationTypes
    {
        /// <summary>Un archivo adjunto al acto.</summary>
        public const int Adjunto = 1;
        /// <summary>El acto (ActID) reemplaza a su versión anterior (RelatedActID).</summary>
        public const int VersionAnterior = 2;
    }

    /// <summary>Un acto del paciente tal como lo lista el visor de la historia clínica.</summary>
    public class ActVisorHeader
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public string ActTypeDesc { get; set; }
        public int? RendererType { get; set; }
        public DateTime? ActDateFrom { get; set; }
        public DateTime? LastUpdateDT { get; set; }
        /// <summary>El usuario que registró el acto.</summary>
        public string Autor { get; set; }
        /// <summary>Si lo registró el usuario que consulta.</summary>
        public bool Propio { get; set; }
    }

    /// <summary>Un documento del paciente con sus adjuntos.</summary>
    public class DocumentTreeNode : ActVisorHeader
    {
        public List<ActVisorHeader> Adjuntos { get; set; }
    }

    public class PagedResult<T> : PagedList<T>
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
    }

    public class ActVisorPagedResult : PagedResult<ActVisorHeader> { }

    public class DocumentTreePagedResult : PagedResult<DocumentTreeNode> { }

    /// <summary>Un problema de salud (diagnóstico CIE) registrado en un acto del paciente.</summary>
    public class Problem
    {
        public string EntityID { get; set; }
        public string ActID { get; set; }
        public int PatientEntRoleID { get; set; }
        public string Code { get; set; }
        public string Text { get; set; }
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool Active { get; set; } = true;
        public DateTime? OnsetDate { get; set; }
        public DateTime? CreationDT { get; set; }
    }

    /// <summary>Un diagnóstico del catálogo CIE.</summary>
    public class ProblemCatalog
    {
        public string Clave { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>
    /// Un medicamento indicado en un acto del paciente: el del manual farmacéutico de código codingAlfabeta, o un genérico
    /// (sólo GenericName). Los nombres de las propiedades son los que usa la receta electrónica.
    /// </summary>
    public class Medicament
    {
        public string EntityID { get; set; }
        public string ActID { get; set; }
        public int PatientEntRoleID { get; set; }
        public string codingAlfabeta { get; set; }
        public string text { get; set; }
        public string GenericName { get; set; }
        public string Presentation { get; set; }
        public string DosageInstruction { get; set; }
        public string reasonCodeText { get; set; }
        public int Quantity { get; set; }
        public bool ProlongedTreatment { get; set; }
        public DateTime? CreationDT { get; set; }
        /// <summary>Los datos del medicamento con los nombres del manual farmacéutico que usa la receta electrónica.</summary>
        public int? RecetarCantidad => Quantity;
        public string COD_ITEM => codingAlfabeta;
        public string PrincipioAct_Code => GenericName;
        public int Adherence => ProlongedTreatment ? 1 : 0;
        public string COD_BARRA { get; set; }
        public string CD_MONODROGA { get; set; }
        public string TROQUEL { get; set; }
    }

    /// <summary>Un medicamento del manual farmacéutico.</summary>
    public class MedicamentCatalog
    {
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public string PrincipioActivo { get; set; }
        public string Presentacion { get; set; }
        public string Laboratorio { get; set; }
        public string Forma { get; set; }
        public string Via { get; set; }
    }

    /// <summary>Vía de administración.</summary>
    public class Via
    {
        public int ID { get; set; }
        public string Descripcion { get; set; }
    }

    /// <summary>Forma farmacéutica.</summary>
    public class Forma
    {
        public int ID { get; set; }
        public string Descripcion { get; set; }
    }


    /// <summary>Un archivo de la historia clínica: sus datos en tblFiles (Data en base64 o BinaryData) y su descripción en un acto.</summary>
    public class Files
    {
        public int? ID { get; set; }
        public string FileName { get; set; }
        public string FileDesc { get; set; }
        public string ContentType { get; set; }
        public string TipoArchivo { get; set; }
        public string Data { get; set; }
        public byte[] BinaryData { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.General
{
    /// <summary>Una indicación de uso de un medicamento del manual (CodItem).</summary>
    public class Indicacion
    {
        public int ID { get; set; }
        public string CodItem { get; set; }
        public string Descripcion { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.DTO
{
    public class NewActDTO
    {
        public Guid? ActID { get; set; }
        public int ActTypeID { get; set; }
        public ActMoodType ActMood { get; set; }
        public DateTime DateFrom { get; set; }
        public string XMLData { get; set; }
        public ParticipationDTO[] Participations { get; set; }
    }

    /// <summary>Un archivo que se adjunta a un acto.</summary>
    public class AttachmentDTO
    {
        public string FileName { get; set; }
        public string FileDesc { get; set; }
        public string ContentType { get; set; }
        public string TipoArchivo { get; set; }
        /// <summary>El contenido en base64.</summary>
        public string Data { get; set; }
    }
}

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>La nota de evolución (SOAP) de una teleconsulta de seguimiento; su XML sigue TeleConsulta_Seguimiento_V1.xsd.</summary>
    public class SOAPNote
    {
        public string Subjective { get; set; }
        public string Objective { get; set; }
        public string Assessment { get; set; }
        public string Plan { get; set; }
        public IEnumerable<Medicament> Medicaments { get; set; }
        public IEnumerable<Problem> Problems { get; set; }

        /// <summary>Dónde va cada sección bajo ACT: la evaluación, donde la leen las órdenes.</summary>
        private static readonly string[] Secciones = { nameof(Subjective), nameof(Objective), "ASSESMENT/AssesmentObs", nameof(Plan) };

        public static SOAPNote FromXML(XDocument xml)
        {
            if (xml?.Root == null) return null;
            var values = Secciones.Select(s => xml.Root.XPathSelectElement(s)?.Value).ToArray();
            return new SOAPNote { Subjective = values[0], Objective = values[1], Assessment = values[2], Plan = values[3] };
        }

        public static XDocument ToXML(SOAPNote note) =>
            new XDocument(new XElement("ACT", new[] { note.Subjective, note.Objective, note.Assessment, note.Plan }
                .Select((value, i) => Enumerable.Reverse(Secciones[i].Split('/')).Aggregate((object)(value ?? ""), (content, name) => new XElement(name, content)))));
    }
}
