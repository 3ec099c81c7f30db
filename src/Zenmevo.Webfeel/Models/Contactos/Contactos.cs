using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Contactos
{
    /// <summary>El registro de contactos con los pacientes: el catálogo (archivo JSON, que también se entrega al cliente) y los appSettings que dicen cómo se guardan.</summary>
    public class ContactoSettings
    {
        /// <summary>
        /// These lists come from the catalog file and reach the client as they are.
        /// </summary>
        public List<ContactoMotivo> Motivos { get; set; }
        public List<ContactoOpcion> Estados { get; set; }
        public List<ContactoOpcion> ContactadoPor { get; set; }
        public List<ContactoOpcion> LocalesRespuesta { get; set; }
        public List<ContactoOpcion> RolesResponsables { get; set; }
        public List<ContactoReglaResponsable> ReglasResponsable { get; set; }
        /// <summary>Motivos cuyo responsable es el usuario que registra el contacto.</summary>
        public List<int> AutomaticUserMotiveIDs { get; set; }
        /// <summary>Motivos que se registran ya realizados.</summary>
        public List<int> InitialCompletedMotiveIDs { get; set; }
        /// <summary>
        /// These are integers, while ContactoOpcion.ID is a string, so they must be converted
        /// before comparing.
        /// </summary>
        public int PendingStatusID { get; set; }
        public int CompletedStatusID { get; set; }

        /// <summary>
        /// JsonIgnore keeps these appSettings values out of the catalog JSON sent to the client.
        /// </summary>
        [JsonIgnore] public int ActTypeID { get; set; }
        [JsonIgnore] public int CounterID { get; set; }
        [JsonIgnore] public int PatientParticipationType { get; set; }
        [JsonIgnore] public int UserParticipationType { get; set; }
        [JsonIgnore] public int HistoricalRelationTypeID { get; set; }
        [JsonIgnore] public IEnumerable<int> AdministrativeDocumentActTypeIDs { get; set; }
        /// <summary>Tipos de participación por los que un acto es del paciente.</summary>
        [JsonIgnore] public int[] PatientReadParticipationTypes { get; set; }
        [JsonIgnore] public ContactoXmlPaths XmlPaths { get; set; }
    }

    /// <summary>Dónde guarda cada dato el XMLData del acto de un contacto.</summary>
    public class ContactoXmlPaths
    {
        public string Root { get; set; }
        public string NumeroSolicitud { get; set; }
        public string ContactadoPor { get; set; }
        public string Motivo { get; set; }
        public string Detalle { get; set; }
        public string PostOperatorio { get; set; }
        public string LocalRespuesta { get; set; }
        public string ResponsableRol { get; set; }
        public string ResponsableRolDescripcion { get; set; }
        public string ResponsableUsuario { get; set; }
        public string ResponsableUsuarioDescripcion { get; set; }
        public string Estado { get; set; }
        public string EstadoDescripcion { get; set; }
        public string FechaRespuesta { get; set; }
        public string ResponsableRespuesta { get; set; }
        public string ObservacionRespuesta { get; set; }
        public string Resumen { get; set; }
        public string Vencimiento { get; set; }
        public string TareaPara { get; set; }
        public string DocumentoDescripcion { get; set; }
    }

    public class ContactoOpcion
    {
        /// <summary>
        /// ID is a string even where the motive lists use int, so matching against MotiveIDs needs
        /// a conversion.
        /// </summary>
        public string ID { get; set; }
        public string Descripcion { get; set; }
    }

    public class ContactoMotivo : ContactoOpcion
    {
        /// <summary>Días que tiene el responsable para resolverlo.</summary>
        public int? DiasVencimiento { get; set; }
        /// <summary>
        /// This is tied to AutomaticUserMotiveIDs only by its meaning. Nothing in these models
        /// links the two.
        /// </summary>
        public bool ResponsableAutomatico { get; set; }
    }

    /// <summary>Responsable que se asigna solo a los contactos de esos motivos: un rol del catálogo (o ninguno) y su descripción.</summary>
    public class ContactoReglaResponsable
    {
        public List<int> MotiveIDs { get; set; }
        /// <summary>
        /// This is a single string despite the plural name, and it holds the role of the rule or
        /// nothing.
        /// </summary>
        public string RoleIDs { get; set; }
        public string Description { get; set; }
    }

    public class NuevoContacto
    {
        public int PatientEntRoleID { get; set; }
        /// <summary>
        /// The IDs on incoming contacts are strings matching the ContactoOpcion.ID values of the
        /// catalog.
        /// </summary>
        public string MotivoID { get; set; }
        public string ContactadoPorID { get; set; }
        public string Detalle { get; set; }
        public bool PostOperatorio { get; set; }
        public string LocalRespuestaID { get; set; }
        /// <summary>Rol responsable, cuando el motivo no lo asigna solo.</summary>
        public string ResponsableRolID { get; set; }
        public string TareaPara { get; set; }
        public string DocumentoDescripcion { get; set; }
        public string Resumen { get; set; }
    }

    public class ResponderContacto
    {
        public string ActID { get; set; }
        public int PatientEntRoleID { get; set; }
        /// <summary>Estado en que queda el contacto; si falta, realizado.</summary>
        public string EstadoID { get; set; }
        public string ObservacionRespuesta { get; set; }
        public string LocalRespuestaID { get; set; }
    }

    /// <summary>Un contacto tal como se muestra; Historial son sus estados anteriores, del más viejo al más nuevo.</summary>
    public class ContactoDetalle
    {
        public string ActID { get; set; }
        public DateTime Fecha { get; set; }
        public string CreadoPor { get; set; }
        public string NumeroSolicitud { get; set; }
        public string ContactadoPorID { get; set; }
        public string ContactadoPor { get; set; }
        public string MotivoID { get; set; }
        public string Motivo { get; set; }
        public string Detalle { get; set; }
        public bool PostOperatorio { get; set; }
        public string LocalRespuestaID { get; set; }
        public string LocalRespuesta { get; set; }
        public string ResponsableRolID { get; set; }
        public string ResponsableRol { get; set; }
        public string ResponsableUsuarioID { get; set; }
        public string ResponsableUsuario { get; set; }
        public string EstadoID { get; set; }
        public string Estado { get; set; }
        public DateTime? FechaRespuesta { get; set; }
        public string ResponsableRespuesta { get; set; }
        public string ObservacionRespuesta { get; set; }
        public string Resumen { get; set; }
        public DateTime? Vencimiento { get; set; }
        /// <summary>
        /// This travels separately from Vencimiento, so the two must be set together.
        /// </summary>
        public bool Vencido { get; set; }
        public string TareaPara { get; set; }
        public string DocumentoDescripcion { get; set; }
        public List<ContactoDetalle> Historial { get; set; }
    }
}
