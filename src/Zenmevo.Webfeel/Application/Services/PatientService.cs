using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Alta y actualización de pacientes con sus reglas, sus declaraciones, su plan y los SMS.</summary>
    public class PatientService : ServiceWithDbContext
    {
        /// <summary>
        /// One HttpClient shared by all instances; a 30 s timeout ends in the catch below and
        /// returns false.
        /// </summary>
        private static readonly HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(PatientService));

        public PatientService(DBContext dbContext) : base(dbContext) { }

        /// <summary>Da de alta el paciente (persona, rol y datos personales) y le asigna EntityID, EntRoleID y ActID.</summary>
        public void Create(Paciente paciente, string appName, int? usuarioEntRoleID)
        {
            // With EntRoleID 0, Validar counts any existing holder of a document as another
            // patient.
            paciente.EntRoleID = 0;
            Validar(paciente);
            InTransaction(() => new PatientRepository(dbContext).Insert(paciente, usuarioEntRoleID));
        }

        /// <summary>Actualiza persona y datos personales; documentos, coberturas y XML que no vienen quedan como estaban.</summary>
        public void Update(Paciente paciente, string appName, int usuarioEntRoleID, bool useCollate)
        {
            var repository = new PatientRepository(dbContext);
            var actual = repository.GetConDatosPers(paciente.EntRoleID) ?? throw new BusinessException("El paciente no existe.");
            // IDs come from the stored record, not the caller.
            paciente.EntityID = actual.EntityID;
            paciente.ActID = actual.ActID;
            // Null means keep the stored value; an empty list replaces it.
            paciente.XMLData = paciente.XMLData ?? actual.XMLData;
            paciente.ConsolidatedXml = paciente.ConsolidatedXml ?? actual.ConsolidatedXml;
            paciente.Documentos = paciente.Documentos ?? actual.Documentos;
            paciente.Coberturas = paciente.Coberturas ?? actual.Coberturas;
            Validar(paciente);
            InTransaction(() => repository.Update(paciente, usuarioEntRoleID));
        }

        /// <summary>Documentos y coberturas sin repetir, documentos que no tenga otro paciente y, si la configuración lo pide, al menos una cobertura.</summary>
        private void Validar(Paciente paciente)
        {
            // Documents with a blank value are ignored.
            var documentos = (paciente.Documentos ?? new List<GenericIdentifier>()).Where(d => !string.IsNullOrWhiteSpace(d.Value)).ToList();
            // Type is trimmed and compared case-insensitively, value only trimmed, e.g.
            // ("dni","123") and ("DNI "," 123") are duplicates.
            if (documentos.GroupBy(d => (d.Type?.Trim().ToUpperInvariant(), d.Value.Trim())).Any(g => g.Count() > 1))
                throw new BusinessException("DocumentoDuplicado");
            var repository = new PatientRepository(dbContext);
            // Inactive patients count too. Two rows are enough to find one that is not this
            // patient.
            if (documentos.Any(d => repository.Search(d.Value, d.Type, pageSize: 2, soloActivos: false).Any(p => p.EntRoleID != paciente.EntRoleID)))
                throw new BusinessException("DocumentoYaExiste");
            var coberturas = paciente.Coberturas ?? new List<CoberturaPaciente>();
            // At most one coverage per FinanciadorID.
            if (coberturas.GroupBy(c => c.FinanciadorID).Any(g => g.Count() > 1))
                throw new BusinessException("CoberturaDuplicada");
            // Read from the global configuration, not from an injected setting.
            if (!coberturas.Any() && AppConfig.Instance.WebfeelSettings.ValidarCoberturaObligatoria)
                throw new BusinessException("SeDebeEspecificarCobertura");
        }

        /// <summary>El último acto de ese tipo del paciente (declaración jurada, de salud ...), o null.</summary>
        public ActDTO GetLatestDS(int entRoleID, int actTypeID) => new PatientRepository(dbContext).GetLatestAct(entRoleID, actTypeID);

        /// <summary>Lo que el procedimiento SPInfoPlanOdontologico devuelve del plan odontológico de esa credencial y beneficiario.</summary>
        public async Task<object> GetPlanInfoAsync(string credencial, string codBeneficiario)
        {
            var procedimiento = AppConfig.Instance.WebfeelSettings.SPInfoPlanOdontologico;
            if (string.IsNullOrWhiteSpace(procedimiento)) throw new BusinessException(ErroresInternos.ConfiguracionIncorrecta);
            return (await dbContext.Connection.QueryAsync(procedimiento, new { Credencial = credencial, CodBeneficiario = codBeneficiario },
                dbContext.Transaction, commandType: CommandType.StoredProcedure)).ToList();
        }

        /// <summary>Envía el SMS por la pasarela SmsServiceUrl; false si no está configurada o no lo acepta.</summary>
        public async Task<bool> EnviarSms(string telefono, string mensaje)
        {
            var url = AppConfig.Instance.WebfeelSettings.SmsServiceUrl;
            if (string.IsNullOrWhiteSpace(url)) return false;
            try
            {
                // The gateway receives the keys telefone and mensagem.
                var json = JsonConvert.SerializeObject(new { telefone = telefono, mensagem = mensaje });
                using (var response = await http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json")).ConfigureAwait(false))
                {
                    // A refusal is logged with the response body and returns false; the method
                    // never throws.
                    if (!response.IsSuccessStatusCode) log.Warn("La pasarela de SMS respondió " + (int)response.StatusCode + ": " + await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                log.Warn("No se pudo enviar el SMS", ex);
                return false;
            }
        }
    }
}
