/*
 * Plain data models that bundle what the app needs for a logged-in context: collections of
 * companies, specialties, schedulable items, coverages and attestation devices, plus a disclaimer
 * act, claims settings, a URL and a tree of permissions. None of these classes has logic,
 * constructors or defaults. Reference properties stay null and bools stay false until a caller or
 * deserializer sets them. Each permission pairs a string with a bool flag; the two are separate
 * properties and nothing here keeps them in step.
 */
using System.Collections.Generic;
using System.Web;
using Zenmevo.Webfeel.Models;
using Zenmevo.PrestadoresAPI.Models.Claims;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.PrestadoresAPI.Models
{
    /// <summary>
    /// Every collection and nested object here starts null, so a consumer reading a partly filled
    /// instance must check each property before use.
    /// </summary>
    public class AppPrestadoresConfigurations
    {
        public IEnumerable<Empresa> Empresas { get; set; }
        public IEnumerable<Especialidad> Especialidades { get; set; }
        public IEnumerable<Agendable> Agendables { get; set; }
        public AppPermissions UserPermissions { get; set; }
        public LoggedPersonRole LoggedPersonRole { get; set; }
        public Act Disclaimer { get; set; }
        public ClaimsConfigurations Claims { get; set; }
        public IEnumerable<Cobertura> Coberturas { get; set; }
        public string NormasOperativasURL { get; set; }
        public IEnumerable<AttestationDevice> AttestationDevices { get; set; }
    }

    /// <summary>
    /// One property per feature area, each with its own class even where the shapes are identical,
    /// so every feature serializes as its own nested object and can gain fields without touching
    /// the others.
    /// </summary>
    public class AppPermissions
    {
        public AgendaDiariaPermission AgendaDiaria { get; set; }
        public DefinicionAgendasPermission DefinicionAgendas { get; set; }
        public HistoriaClinicaPermission HistoriaClinica { get; set; }
        public TurnosPermission Turnos { get; set; }
        /// <summary>
        /// This property and TareasPendientesOtros sit alongside Turnos and TareasPendientes as
        /// separate objects, so each pair is set independently.
        /// </summary>
        public OperarTurnosOtrosPermission OperarTurnosOtros { get; set; }        
        public AdministrarReglasPermission AdministrarReglas { get; set; }
        public AdministrarIntervalosPermission AdministrarIntervalos { get; set; }
        public ServiciosFacturacionPermission ServiciosFacturacion { get; set; }
        public MoliEmergenciasPermission MoliEmergencias { get; set; }
        public EliminarActoPermission EliminarActo { get; set; }
        public RecepcionAmbulatorioPermission RecepcionAmbulatorio { get; set; }
        public TareasPendientesOtrosPermission TareasPendientesOtros { get; set; }
        public CallCenterPermission CallCenter { get; set; }
        public EnfermeriaPermission Enfermeria { get; set; }
        public FacturacionPermission Facturacion { get; set; }
        public TareasPendientesPermission TareasPendientes { get; set; }
        public BusquedaPacientePermission BusquedaPaciente { get; set; }
        /// <summary>
        /// Reportes and VisionOcupacional use types without the Permission suffix, so the property
        /// name and the type name are the same here.
        /// </summary>
        public Reportes Reportes { get; set; }
        public VisionOcupacional VisionOcupacional { get; set; }
        public OdontogramaPermission Odontograma { get; set; }
        public FeriadoPermission Feriado { get; set; }
        public DeudaResumenCtaCtePermission DeudaResumenCtaCte { get; set; }
        public ReportesRecepcionistaPermission ReportesRecepcionista { get; set; }
        public ReportesTelefonistaPermission ReportesTelefonista { get; set; }
        public ReportesAuxiliarPermission ReportesAuxiliar { get; set; }
        public ReportesAdministrativoPermission ReportesAdministrativo { get; set; }
        public DatosPersonalesPermission DatosPersonales { get; set; }
        public DatosPersonaPermission DatosPersona { get; set; }
        public UploadFilesHCPermission UploadFilesHC { get; set; }
        public AuditoriaTerrenoFenrolorPermission AuditoriaTerrenoFenrolor { get; set; }
        public AuditoriaTerrenoExternoPermission AuditoriaTerrenoExterno { get; set; }
        public ProntuarioDosDentesPermission ProntuarioDosDentes { get; set; }
        public BloquearAgendaPermission BloquearAgenda { get; set; }
        public RestringirDarTurnoPermission RestringirDarTurno { get; set; }
        public EsRolLiquidacoesPermission EsRolLiquidacoes { get; set; }
        public ContactosPermission Contactos { get; set; }
    }

    /// <summary>
    /// The base shape that most permission classes repeat: an Access string with a matching
    /// AccessFlag bool, where the flag defaults to false when left unset.
    /// </summary>
    public class AgendaDiariaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class AdministrarReglasPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class AdministrarIntervalosPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class ServiciosFacturacionPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class MoliEmergenciasPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class EliminarActoPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    /// <summary>
    /// Adds a second Update and UpdateFlag pair beside Access, so access and update are carried
    /// separately; HistoriaClinica, DatosPersonales and DatosPersona share the same four-member
    /// shape.
    /// </summary>
    public class DefinicionAgendasPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
        public string Update { get; set; }
        public bool UpdateFlag { get; set; }        
    }

    public class HistoriaClinicaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
        public string Update { get; set; }
        public bool UpdateFlag { get; set; }
    }

    /// <summary>
    /// Has no Access pair; instead it carries five action pairs (dar turno, cambiar estado, anular,
    /// cancelar, transferir), each a string with its own flag that is false unless set.
    /// </summary>
    public class TurnosPermission
    {
        public string DarTurno { get; set; }
        public bool DarTurnoFlag { get; set; }
        public string CambiarEstado { get; set; }
        public bool CambiarEstadoFlag { get; set; }
        public string Anular { get; set; }
        public bool AnularFlag { get; set; }
        public string Cancelar { get; set; }
        public bool CancelarFlag { get; set; }
        public string Transferir { get; set; }
        public bool TransferirFlag { get; set; }
    }

    public class OperarTurnosOtrosPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }
    public class RecepcionAmbulatorioPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class TareasPendientesOtrosPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class CallCenterPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class EnfermeriaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    /// <summary>
    /// Pairs Access with a separate Read string and ReadFlag, so the two can be set independently
    /// of each other.
    /// </summary>
    public class FacturacionPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
        public string Read { get; set; }
        public bool ReadFlag { get; set; }
    }

    public class TareasPendientesPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class BusquedaPacientePermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    /// <summary>
    /// Same Access and AccessFlag shape as the Permission classes despite the different name.
    /// </summary>
    public class Reportes
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class VisionOcupacional
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class OdontogramaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class DeudaResumenCtaCtePermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class FeriadoPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class ReportesRecepcionistaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class ReportesTelefonistaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class ReportesAuxiliarPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class ReportesAdministrativoPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class DatosPersonalesPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
        public string Update { get; set; }
        public bool UpdateFlag { get; set; }
    }

    public class DatosPersonaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
        public string Update { get; set; }
        public bool UpdateFlag { get; set; }
    }

    public class UploadFilesHCPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class AuditoriaTerrenoFenrolorPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class AuditoriaTerrenoExternoPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class BloquearAgendaPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class RestringirDarTurnoPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class ProntuarioDosDentesPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    public class EsRolLiquidacoesPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
    }

    /// <summary>
    /// The widest permission shape here: three pairs, Access, Add and Update, each a string with
    /// its own bool flag.
    /// </summary>
    public class ContactosPermission
    {
        public string Access { get; set; }
        public bool AccessFlag { get; set; }
        public string Add { get; set; }
        public bool AddFlag { get; set; }
        public string Update { get; set; }
        public bool UpdateFlag { get; set; }
    }
}
