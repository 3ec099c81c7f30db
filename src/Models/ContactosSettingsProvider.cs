/*
 * Loads the Contactos settings once per application domain and exposes them through Current. Load
 * reads a JSON catalog from the path in appSettings, then overwrites IDs, ID lists and XML paths
 * with further appSettings values, and finally validates the catalog. Validation also computes
 * ResponsableAutomatico on each motive, so it must run after the ID fields are set. Any missing or
 * invalid setting raises ConfigurationErrorsException.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using Zenmevo.Webfeel.Models.Contactos;
using Newtonsoft.Json;

namespace Zenmevo.PrestadoresAPI.Models
{
    public static class ContactosSettingsProvider
    {
        /// <summary>
        /// Lazy with a factory defaults to thread-safe execution and caches an exception thrown by
        /// Load, so one bad configuration makes every later read of Current fail until the
        /// application domain restarts.
        /// </summary>
        private static readonly Lazy<ContactoSettings> CurrentSettings = new Lazy<ContactoSettings>(Load);

        public static ContactoSettings Current
        {
            get { return CurrentSettings.Value; }
        }

        private static ContactoSettings Load()
        {
            var catalogPath = Required("ContactosCatalogPath");
            // A relative setting such as "App_Data/catalog.json" is resolved against the
            // application root; a rooted path is used as given.
            var absolutePath = Path.IsPathRooted(catalogPath)
                ? catalogPath
                : Path.Combine(HttpRuntime.AppDomainAppPath, catalogPath);
            if (!File.Exists(absolutePath))
            {
                throw new ConfigurationErrorsException("No existe el catálogo de Contactos: " + absolutePath);
            }

            var settings = JsonConvert.DeserializeObject<ContactoSettings>(File.ReadAllText(absolutePath));
            if (settings == null)
            {
                throw new ConfigurationErrorsException("El catálogo de Contactos no es válido.");
            }
            // These appSettings values replace whatever the JSON held for the same fields, and
            // each must parse to an integer greater than zero.
            settings.ActTypeID = PositiveInt("ContactosActTypeID");
            settings.CounterID = PositiveInt("ContactosCounterID");
            settings.PatientParticipationType = PositiveInt("ContactosPatientParticipationType");
            settings.UserParticipationType = PositiveInt("ContactosUserParticipationType");
            settings.HistoricalRelationTypeID = PositiveInt("ContactosHistoricalRelationTypeID");
            settings.PendingStatusID = PositiveInt("ContactosPendingStatusID");
            settings.CompletedStatusID = PositiveInt("ContactosCompletedStatusID");
            // The document act type list may be absent and then becomes an empty array, but the
            // patient read participation list must be present.
            settings.AdministrativeDocumentActTypeIDs = IntList("ContactosDocumentActTypeIDs", false);
            settings.PatientReadParticipationTypes = IntList("ContactosPatientReadParticipationTypes", true);
            settings.XmlPaths = new ContactoXmlPaths
            {
                Root = Required("ContactosRootXmlPath"),
                NumeroSolicitud = Required("ContactosNumeroSolicitudXmlPath"),
                ContactadoPor = Required("ContactosContactadoPorXmlPath"),
                Motivo = Required("ContactosMotivoXmlPath"),
                Detalle = Required("ContactosDetalleXmlPath"),
                PostOperatorio = Required("ContactosPostOperatorioXmlPath"),
                LocalRespuesta = Required("ContactosLocalRespuestaXmlPath"),
                ResponsableRol = Required("ContactosResponsableRolXmlPath"),
                ResponsableRolDescripcion = Required("ContactosResponsableRolDescripcionXmlPath"),
                ResponsableUsuario = Required("ContactosResponsableUsuarioXmlPath"),
                ResponsableUsuarioDescripcion = Required("ContactosResponsableUsuarioDescripcionXmlPath"),
                Estado = Required("ContactosEstadoXmlPath"),
                EstadoDescripcion = Required("ContactosEstadoDescripcionXmlPath"),
                FechaRespuesta = Required("ContactosFechaRespuestaXmlPath"),
                ResponsableRespuesta = Required("ContactosResponsableRespuestaXmlPath"),
                ObservacionRespuesta = Required("ContactosObservacionRespuestaXmlPath"),
                Resumen = Required("ContactosResumenXmlPath"),
                Vencimiento = Required("ContactosVencimientoXmlPath"),
                TareaPara = Required("ContactosTareaParaXmlPath"),
                DocumentoDescripcion = Required("ContactosDocumentoDescripcionXmlPath")
            };
            // Runs last because it compares Estados against the status IDs assigned above and sets
            // flags on the loaded motives.
            ValidateCatalog(settings);
            return settings;
        }

        private static void ValidateCatalog(ContactoSettings settings)
        {
            int motiveID;
            var motivos = (settings.Motivos ?? Enumerable.Empty<ContactoMotivo>()).ToArray();
            var rules = (settings.ReglasResponsable ?? Enumerable.Empty<ContactoReglaResponsable>()).ToArray();
            // Requires at least one motive, every ID parsing to an integer above zero, and no ID
            // string repeated; for example IDs "1","2","2" fail the duplicate check.
            if (motivos.Length == 0 || motivos.Any(item => !int.TryParse(item.ID, out motiveID) || motiveID <= 0)
                || motivos.GroupBy(item => item.ID).Any(group => group.Count() > 1))
            {
                throw new ConfigurationErrorsException("ContactosCatalog.json debe contener motivos con IDs numéricos únicos.");
            }
            // A null DiasVencimiento passes, and so does zero; only negative values are rejected.
            if (motivos.Any(item => item.DiasVencimiento.HasValue && item.DiasVencimiento.Value < 0))
            {
                throw new ConfigurationErrorsException("Los días de vencimiento de Contactos no pueden ser negativos.");
            }
            // Matches by exact string, so PendingStatusID 3 needs an Estado whose ID is "3"; a
            // value such as " 3" would not match.
            if (!(settings.Estados ?? Enumerable.Empty<ContactoOpcion>()).Any(item => item.ID == settings.PendingStatusID.ToString())
                || !(settings.Estados ?? Enumerable.Empty<ContactoOpcion>()).Any(item => item.ID == settings.CompletedStatusID.ToString()))
            {
                throw new ConfigurationErrorsException("El catálogo debe describir los estados pendiente y realizado configurados.");
            }

            // int.Parse cannot throw here because the earlier check already proved every ID
            // parses.
            var motiveIDs = motivos.Select(item => int.Parse(item.ID)).ToArray();
            var automaticUser = (settings.AutomaticUserMotiveIDs ?? Enumerable.Empty<int>()).ToArray();
            var ruleMotives = rules.SelectMany(rule => rule.MotiveIDs ?? Enumerable.Empty<int>()).ToArray();
            // Initial completed, automatic-user and rule motive IDs must each name a motive in the
            // catalog.
            if ((settings.InitialCompletedMotiveIDs ?? Enumerable.Empty<int>()).Concat(automaticUser).Concat(ruleMotives)
                .Any(id => !motiveIDs.Contains(id)))
            {
                throw new ConfigurationErrorsException("Las reglas de Contactos hacen referencia a motivos inexistentes.");
            }
            // A motive ID may appear in only one rule across all rules and not also in the
            // automatic-user list; rules listing [1,2] and [2] fail because 2 appears twice.
            if (ruleMotives.GroupBy(id => id).Any(group => group.Count() > 1) || automaticUser.Intersect(ruleMotives).Any())
            {
                throw new ConfigurationErrorsException("Un motivo de Contactos no puede tener más de una regla de responsable automático.");
            }
            var roleIDs = (settings.RolesResponsables ?? Enumerable.Empty<ContactoOpcion>()).Select(role => role.ID).ToArray();
            // By operator precedence every rule needs a non-blank Description, and a non-blank
            // RoleIDs string must equal one role ID exactly; a blank RoleIDs is allowed.
            if (rules.Any(rule => string.IsNullOrWhiteSpace(rule.Description) || !string.IsNullOrWhiteSpace(rule.RoleIDs) && !roleIDs.Contains(rule.RoleIDs)))
            {
                throw new ConfigurationErrorsException("Las reglas de Contactos deben tener una descripción y utilizar roles existentes en el catálogo.");
            }
            // ResponsableAutomatico is derived here and overwrites any value from the JSON: true
            // for motives in the automatic-user list or in any rule, false otherwise.
            var automaticMotiveIDs = automaticUser.Concat(ruleMotives).ToArray();
            foreach (var motivo in motivos)
            {
                motivo.ResponsableAutomatico = automaticMotiveIDs.Contains(int.Parse(motivo.ID));
            }
        }

        /// <summary>
        /// A missing, empty or whitespace-only setting is treated as absent; a present value is
        /// returned trimmed.
        /// </summary>
        private static string Required(string key)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new ConfigurationErrorsException("Falta appSetting '" + key + "'.");
            }
            return value.Trim();
        }

        /// <summary>
        /// Builds on Required, so a missing key fails first with the missing message; "0", "-5" and
        /// "abc" all fail as not positive.
        /// </summary>
        private static int PositiveInt(string key)
        {
            int value;
            if (!int.TryParse(Required(key), out value) || value <= 0)
            {
                throw new ConfigurationErrorsException("appSetting '" + key + "' debe ser un entero positivo.");
            }
            return value;
        }

        /// <summary>
        /// Reads a comma-separated list; "3, 7" yields [3, 7], while "3,,7" or "3,x" fails because
        /// a bad item becomes 0 and zero is rejected.
        /// </summary>
        private static int[] IntList(string key, bool required)
        {
            var raw = ConfigurationManager.AppSettings[key];
            if (string.IsNullOrWhiteSpace(raw))
            {
                if (required)
                {
                    throw new ConfigurationErrorsException("Falta appSetting '" + key + "'.");
                }
                return new int[0];
            }
            int value;
            // Zero serves as the marker for an invalid item, which is sound because valid items
            // must be above zero.
            var values = raw.Split(',').Select(item => item.Trim())
                .Select(item => int.TryParse(item, out value) && value > 0 ? value : 0).ToArray();
            if (values.Any(item => item == 0))
            {
                throw new ConfigurationErrorsException("appSetting '" + key + "' contiene IDs inválidos.");
            }
            return values;
        }
    }
}
