/*
 * Sends a prescription to Farmalink as JSON. It checks the FarmaLinkSend switch and the medicament
 * list, picks the CABA or Provincia credentials, loads the act's patient, and posts the patient,
 * the first coverage and the medicaments with Basic authentication. Disabled sending and an empty
 * list end as OK with a warning, a rejection by Farmalink ends as an error result, and a missing
 * configuration or act throws BusinessException.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Una entrada de FarmalinkConfig.json: adónde (Url, absoluta o relativa a la de FarmalinkAPI) y con qué credenciales se mandan las recetas ("CABA" o "Provincia").</summary>
    public class FarmalinkConfig
    {
        /// <summary>
        /// Resolved against the FarmalinkAPI address, so an absolute Url replaces that address
        /// entirely.
        /// </summary>
        public string Url { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Prestador { get; set; }
    }

    /// <summary>
    /// Manda las recetas a Farmalink (validación en farmacias): el paciente del acto (Act.ID), el número de receta y los
    /// medicamentos, a la configuración de CABA o de Provincia según la sede. Sólo si FarmaLinkSend es true.
    /// </summary>
    public class FarmalinkServices
    {
        private readonly IDbConnectionFactory dbConnectionFactory;
        private readonly Dictionary<string, FarmalinkConfig> configs;

        public FarmalinkServices(IDbConnectionFactory dbConnectionFactory, Dictionary<string, FarmalinkConfig> configs)
        {
            this.dbConnectionFactory = dbConnectionFactory;
            this.configs = configs;
        }

        public Resultado SendFarmalink(bool esDiabeticos, string nroReceta, int actID, List<Medicament> medicaments, bool isCABA)
        {
            var res = new Resultado();
            res.setOK();
            // A missing or unparsable setting counts as disabled.
            if (!bool.TryParse(ConfigurationManager.AppSettings["FarmaLinkSend"], out bool enviar) || !enviar)
            {
                res.setOKConAvisos("El envío a Farmalink no está habilitado.");
                return res;
            }
            if (medicaments == null || medicaments.Count == 0)
            {
                res.setOKConAvisos("No hay medicamentos en la receta, no se envía a Farmalink.");
                return res;
            }
            // The configs dictionary must hold the key for the chosen side; without it the call
            // throws instead of returning a result.
            if (!configs.TryGetValue(isCABA ? "CABA" : "Provincia", out var config))
                throw new BusinessException("Farmalink no está configurado para " + (isCABA ? "CABA" : "Provincia"));

            var repo = new WebfeelRepository(new DBContext(dbConnectionFactory));
            var act = repo.Acts.Get(actID) ?? throw new BusinessException("La receta no existe");
            // First throws if the act has no patient participation; only the first coverage and
            // the first document are sent.
            var paciente = repo.Patients.GetConDatosPers(act.Participation.First(p => p.ParticipationType == (int)ParticipacionTipo.Paciente).EntRoleID);
            var cobertura = paciente.Coberturas?.FirstOrDefault();
            // Each medicament's name falls back to GenericName when text is null.
            var json = JsonConvert.SerializeObject(new
            {
                config.Prestador, NroReceta = nroReceta, EsDiabetico = esDiabeticos,
                Paciente = new { Nombre = paciente.Names, Apellido = paciente.SurNames, Documento = paciente.Documentos?.FirstOrDefault()?.Value, cobertura?.NroAfiliado },
                Medicamentos = medicaments.Select(m => new { Codigo = m.codingAlfabeta, Nombre = m.text ?? m.GenericName, Cantidad = m.Quantity })
            });
            using (var client = new HttpClient())
            {
                // Credentials go as Basic "user:password", encoded in UTF-8 and then base64.
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(config.User + ":" + config.Password)));
                var response = client.PostAsync(new System.Uri(new System.Uri(ConfigurationManager.AppSettings["FarmalinkAPI"] ?? "http://localhost/"), config.Url), new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                // On success Farmalink's response body is stored in contenido; on any other status
                // the body goes into the error message.
                if (response.IsSuccessStatusCode) res.contenido = body;
                else res.setError("Farmalink rechazó la receta: " + body);
            }
            return res;
        }
    }
}
