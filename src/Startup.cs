/*
 * Boots the OWIN-hosted Web API. Configuration is the entry point and runs its steps in a fixed
 * order: log4net setup with a writable directory for the ActDeletion log, then CORS, TLS 1.2,
 * external and OAuth bearer authentication, and finally Web API with its JSON settings.
 * ConfigureApplication turns appSettings, connection strings and AppPermissions.json into one
 * settings object and hands it to AppConfig.Instance.Set, using helper methods that each map a
 * group of appSettings keys onto a definition object. The static appPermissions and OAuthOptions
 * properties are filled during this run and stay null until it reaches them. Required numeric keys
 * are parsed with int.Parse, so a missing or malformed value throws and stops startup.
 */
using Microsoft.Owin;
using Microsoft.Owin.Cors;
using Microsoft.Owin.Security.OAuth;
using Zenmevo.PrestadoresAPI.Controllers;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.PrestadoresAPI.Providers;
using Zenmevo.PrestadoresAPI.Utilities;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Config;
using Zenmevo.Webfeel.Application.Messaging;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Net;
using Zenmevo.Webfeel.Models.Security;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Owin;
using log4net;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Formatting;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI
{
    /// <summary>
    /// Startup results are kept in static members, so they outlive the Startup instance that the
    /// host creates to call Configuration.
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Loaded from AppPermissions.json by ConfigureApplication. It is null until Configuration
        /// reaches that step and is replaced if Configuration runs again.
        /// </summary>
        public static AppPermissions appPermissions { get; private set; }

        /// <summary>
        /// Initialized when the type is first used; no method in this class assigns or reads it.
        /// </summary>
        public static WebApiSettings webApiSettings = new WebApiSettings();

        /// <summary>
        /// Set by ConfigureOAuth and kept public, so the options object that configured the token
        /// endpoint can still be read after startup.
        /// </summary>
        public static OAuthAuthorizationServerOptions OAuthOptions { get; private set; }

        /// <summary>
        /// Step order matters because OWIN middleware runs in the order it is registered. CORS sits
        /// ahead of authentication, and all authentication middleware sits ahead of Web API, which
        /// is attached last so controllers see the authenticated identity.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            // Logging is configured first, so the warning about an unusable log directory, and
            // anything later steps log, reaches log4net.
            ConfigureLogging();

            // CorsOptions.AllowAll answers preflight and cross-origin requests for every origin,
            // method and header before any authentication middleware sees them.
            app.UseCors(CorsOptions.AllowAll);

            // Makes TLS 1.2 the only protocol for outgoing connections made through
            // ServicePointManager in this process. The assignment replaces the enabled set rather
            // than adding to it.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            // External authentication is registered before the OAuth server and bearer middleware,
            // so it runs earlier for each request.
            ConfigureExternalAuth(app);
            ConfigureOAuth(app);

            var config = new HttpConfiguration();
            // Formatter settings go onto this HttpConfiguration before Register and UseWebApi hand
            // it to the pipeline.
            ConfigureFormatters(config);
            // Runs before Web API is attached, so AppConfig.Instance is filled in before the
            // pipeline can route any request to a controller.
            ConfigureApplication();
            WebApiConfig.Register(config);
            app.UseWebApi(config);
        }

        /// <summary>
        /// Passes the same app builder to ExternalAuthPipeline.Register, so whatever that adds
        /// lands in the pipeline at this position, ahead of the OAuth middleware.
        /// </summary>
        private void ConfigureExternalAuth(IAppBuilder app)
        {
            ExternalAuthPipeline.Register(app);
        }

        /// <summary>
        /// Picks a directory for the ActDeletion log, creates it, exposes the file path to log4net
        /// through a global property, and only then loads the XML log4net configuration. The
        /// trimmed ActDeletionLogDirectory value is used first, made absolute against the
        /// application base when it is relative. If that path cannot be resolved or created,
        /// App_Data\Logs\ActDeletion under the base is used instead. For example, a value of '
        /// Logs\Acts ' becomes &lt;base&gt;\Logs\Acts.
        /// </summary>
        private static void ConfigureLogging()
        {
            string configuredDirectory = ConfigurationManager.AppSettings["ActDeletionLogDirectory"];
            string fallbackDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "Logs", "ActDeletion");
            string logDirectory = string.IsNullOrWhiteSpace(configuredDirectory) ? fallbackDirectory : configuredDirectory.Trim();
            // Keeps the reason the configured directory was rejected, so the warning can be logged
            // once log4net is ready.
            Exception logDirectoryException = null;

            try
            {
                // Path.IsPathRooted and Directory.CreateDirectory both run inside the try, so
                // invalid path characters as well as permission or I/O errors fall through to the
                // fallback directory.
                if (!Path.IsPathRooted(logDirectory))
                {
                    logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, logDirectory);
                }

                // CreateDirectory does nothing if the directory already exists, so repeated
                // startups do not fail here.
                Directory.CreateDirectory(logDirectory);
            }
            catch (Exception ex)
            {
                logDirectoryException = ex;
                // When the configured value was empty, logDirectory already equals the fallback,
                // so this branch retries the same path.
                logDirectory = fallbackDirectory;

                try
                {
                    Directory.CreateDirectory(logDirectory);
                }
                catch (Exception fallbackEx)
                {
                    // If the fallback also fails, both errors are kept. logDirectory still points
                    // at the fallback, so log4net is configured with a directory that may not
                    // exist.
                    logDirectoryException = new AggregateException(ex, fallbackEx);
                }
            }

            // Set before XmlConfigurator.Configure, so an appender that names this property in its
            // file pattern can resolve it when the configuration is read.
            GlobalContext.Properties["ActDeletionLogFile"] = Path.Combine(logDirectory, "PrestadoresAPI.ActDeletion");
            // Reads the log4net section from the application configuration file.
            log4net.Config.XmlConfigurator.Configure();

            // Logged only after Configure, since a logger used earlier would have no appenders.
            // The message shows the raw configured value alongside the directory actually used.
            if (logDirectoryException != null)
            {
                LogManager.GetLogger(typeof(Startup)).Warn(
                    "No se pudo usar ActDeletionLogDirectory='" + configuredDirectory + "'. Se utilizará '" + logDirectory + "'.",
                    logDirectoryException);
            }
        }

        /// <summary>
        /// Affects all JSON that the Web API formatter writes. Properties that are null or equal to
        /// their type's default (0, false, default dates) are omitted, so a client cannot tell a
        /// missing field from a zero or false one. A reference back to an object already being
        /// serialized is skipped instead of throwing.
        /// </summary>
        private static void ConfigureFormatters(HttpConfiguration config)
        {
            config.Formatters.JsonFormatter.SerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            config.Formatters.JsonFormatter.SerializerSettings.DefaultValueHandling = DefaultValueHandling.Ignore;
            config.Formatters.JsonFormatter.SerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
        }

        /// <summary>
        /// Registers the token-issuing server at /Token and bearer authentication for the rest of
        /// the pipeline, and stores the server options in OAuthOptions.
        /// </summary>
        private static void ConfigureOAuth(IAppBuilder app)
        {
            // DiasToken is a string count of days. It is stored on the provider and also converted
            // below for the token lifetime; it falls back to "1" when the key is absent.
            AuthServerProvider authServerProvider = new AuthServerProvider
            {
                DiasToken = ConfigurationManager.AppSettings["DiasToken"] ?? "1" // 1 Dia de duracion del token por default
            };

            OAuthOptions = new OAuthAuthorizationServerOptions
            {
                AllowInsecureHttp = false,
                TokenEndpointPath = new PathString("/Token"),
                AccessTokenExpireTimeSpan = TimeSpan.FromDays(Convert.ToDouble(authServerProvider.DiasToken)),
                Provider = authServerProvider,
            };

            // The authorization server issues tokens at its endpoint. The bearer middleware
            // registered next reads bearer tokens on requests and passes them through
            // OAuthBearerProvider.
            app.UseOAuthAuthorizationServer(OAuthOptions);
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions
            {
                Provider = new OAuthBearerProvider()
            });
        }

        /// <summary>
        /// Gathers every application setting and passes them to AppConfig.Instance.Set in one call.
        /// Any exception here, such as a missing required key, propagates out of Configuration and
        /// aborts startup.
        /// </summary>
        private static void ConfigureApplication()
        {
            // webfeelHC is required: if the entry is absent, the indexer returns null and reading
            // ConnectionString throws. authorizationDB is optional; when absent it yields null,
            // which is passed as-is to its SqlConnectionFactory.
            string cnStr = ConfigurationManager.ConnectionStrings[@"webfeelHC"].ConnectionString;
            string authCnStr = ConfigurationManager.ConnectionStrings[@"authorizationDB"]?.ConnectionString;

            // AppPermissions.json must sit in the application root. A missing file throws
            // FileNotFoundException, and a file holding a literal null leaves appPermissions null.
            using (StreamReader r = new StreamReader(HostingEnvironment.ApplicationPhysicalPath + "/AppPermissions.json"))
            {
                string json = r.ReadToEnd();
                appPermissions = JsonConvert.DeserializeObject<AppPermissions>(json);
            }

            RoleXmlDefinitions roleXmlDefinitions = GetRoleXmlDefinitions();

            // Both paths are raw appSettings values and stay null when their keys are absent.
            WebfeelPaths paths = new WebfeelPaths
            {
                Schemas = ConfigurationManager.AppSettings[@"SchemasPath"],
                FacturaElectronicaDataPath = ConfigurationManager.AppSettings[@"FacturaElectronicaPath"]
            };

            // Stays null, not empty, when AttestationDevices is missing or blank.
            List<AttestationDevice> attestationDevices = null;
            string attestationDevicesStr = ConfigurationManager.AppSettings[@"AttestationDevices"];
            if (!string.IsNullOrWhiteSpace(attestationDevicesStr))
            {
                // The format is comma-separated items of 'type|model'. For example, '1|A,2|B'
                // gives two devices: type 1 with model 'A' and type 2 with model 'B'. Spaces are
                // not trimmed, so ' 2|B ' keeps ' B ' as the model, although int.Parse accepts the
                // padded number.
                attestationDevices = attestationDevicesStr.Split(',')
                    .Select(item =>
                    {
                        // An empty item, such as one from a trailing comma, becomes a null element
                        // in the list rather than being dropped.
                        if (string.IsNullOrEmpty(item)) return null;
                        // An item without '|' throws IndexOutOfRangeException on itemParams[1],
                        // and parts after the second are ignored. The type number is cast to the
                        // enum without checking that it is a defined member.
                        var itemParams = item.Split('|');
                        return new AttestationDevice
                        {
                            AttestationDeviceType = (AttestationDeviceType)int.Parse(itemParams[0]),
                            Model = itemParams[1]
                        };
                    }).ToList();
            }

            // These four act type IDs are required: int.Parse throws ArgumentNullException on a
            // missing key and FormatException on non-numeric text. The first is also passed to
            // GetDatosPersonalesXmlPaths, so both settings carry the same ID.
            int actTypeIdDatosPersonales = int.Parse(ConfigurationManager.AppSettings[@"ActTypeIdDatosPersonales"]);
            int actTypeIdDisclaimer = int.Parse(ConfigurationManager.AppSettings[@"ActTypeIdDisclaimer"]);
            int actTypeIDDisclaimerVideoConsulta = int.Parse(ConfigurationManager.AppSettings[@"ActTypeIDDisclaimerVideoConsulta"]);
            int actTypeIDAttestation = int.Parse(ConfigurationManager.AppSettings[@"ActTypeIDAttestation"]);

            if (!bool.TryParse(ConfigurationManager.AppSettings[@"PermiteAutoCheckinCitas"], out var permiteAutoCheckin))
            {
                permiteAutoCheckin = false;
            }

            // WebUserActivation.EmailConfig holds six comma-separated fields in fixed order: host,
            // port, SSL flag, user, password, sender. For example, 'host,587,true,usr,pwd,from'
            // gives port 587 with SSL on. Fewer than six fields throws IndexOutOfRangeException,
            // extra fields are ignored, and a comma inside any value shifts every later field.
            var emailConfigParams = ConfigurationManager.AppSettings[@"WebUserActivation.EmailConfig"]?.Split(',');
            // Null when the key is absent, which leaves WebfeelSettings.EmailSettings null as
            // well.
            EmailSettings emailSettings = null;

            if (emailConfigParams != null)
            {
                emailSettings = new EmailSettings
                {
                    EmailSenderConfig = new EmailSenderConfig
                    {
                        Host = new HostAddress
                        {
                            URL = emailConfigParams[0],
                            Port = int.Parse(emailConfigParams[1]),
                            SSL = bool.Parse(emailConfigParams[2]),
                        },
                        Credenciales = new Credential
                        {
                            User = emailConfigParams[3],
                            Pass = emailConfigParams[4]
                        }
                    },
                    Remitente = emailConfigParams[5],
                };
            }

            // Passes the main connection factory first and the authorization factory last. Flags
            // use (value ?? default).ToLower().Equals("true"): a missing key takes the default,
            // but any present value other than 'true' in some casing, such as '1', reads as false,
            // even where the default is true. Empresas, ErroresExternalIOMails and EmailForzado
            // split on commas without trimming and are null when absent. ExcludedPlanesEntRoleIDs
            // drops blank entries and trims the rest, so '3, ,7' gives [3, 7], and it is an empty
            // list when unset. A missing PlanParticularEntRoleID gives 0, and a missing
            // CantidadMaximaMedicamentosRecetaDefault gives 100.
            AppConfig.Instance.Set(new SqlConnectionFactory(cnStr), "", "TurnosAG.2019.WebApi", new WebfeelSettings
            {
                AppName = ConfigurationManager.AppSettings[@"AppName"] ?? "PrestadoresAPI",
                DefaultLanguage = ConfigurationManager.AppSettings[@"DefaultLanguage"],
                AttestationDevices = attestationDevices,
                MultiEmpresa = false,
                ActTypeIdDatosPersonales = actTypeIdDatosPersonales,
                ActTypeIdDisclaimer = actTypeIdDisclaimer,
                ActTypeIDDisclaimerVideoConsulta = actTypeIDDisclaimerVideoConsulta,
                ActTypeIDAttestation = actTypeIDAttestation,
                DatosPersonalesXmlPaths = GetDatosPersonalesXmlPaths(actTypeIdDatosPersonales),
                RiesgoCaidaXMLPaths = GetRiesgoCaidaXMLPaths(),
                InfoAdministrativaXMLPaths = GetInfoAdministrativaXMLPaths(),
                ResponsablePacienteXMLPaths = GetResponsablePacienteXMLPaths(),
                Paths = paths,
                ExternalIOAssembly = ConfigurationManager.AppSettings[@"ExternalIOAssembly"],
                ExternalIOFactoryType = ConfigurationManager.AppSettings[@"ExternalIOFactoryType"],
                RoleXmlDefinitions = roleXmlDefinitions,
                CantidadMaximaMedicamentosRecetaDefault = int.Parse(ConfigurationManager.AppSettings["CantidadMaximaMedicamentosRecetaDefault"] ?? "100"),
                FarmaLinkSend = ConfigurationManager.AppSettings["FarmaLinkSend"],
                SesionesHabilitadas = (ConfigurationManager.AppSettings[@"SesionesHabilitadas"] ?? "false").ToLower().Equals("true"),
                ValidarCoberturaObligatoria = (ConfigurationManager.AppSettings[@"ValidarCoberturaObligatoria"] ?? "true").ToLower().Equals("true"),
                CheckElegibilityPreConfirmarTurno = (ConfigurationManager.AppSettings[@"CheckElegibilityPreConfirmarTurno"] ?? "false").ToLower().Equals("true"),
                CheckConnectivityPreConfirmarTurno = (ConfigurationManager.AppSettings[@"CheckConnectivityPreConfirmarTurno"] ?? "false").ToLower().Equals("true"),
                Empresas = ConfigurationManager.AppSettings[@"Empresas"] != null ? ConfigurationManager.AppSettings[@"Empresas"].Split(',').ToList() : null,
                ErroresExternalIOMails = ConfigurationManager.AppSettings[@"ErroresExternalIOMails"] != null ? ConfigurationManager.AppSettings[@"ErroresExternalIOMails"].Split(',').ToList() : null,
                EmailForzado = ConfigurationManager.AppSettings[@"EmailForzado"] != null ? ConfigurationManager.AppSettings[@"EmailForzado"].Split(',').ToList() : null,
                ClientName = ConfigurationManager.AppSettings[@"ClientName"],
                RecesoEsquemaKey = ConfigurationManager.AppSettings[@"RecesoEsquemaKey"],
                RecesoEsquemaValue = ConfigurationManager.AppSettings[@"RecesoEsquemaValue"],
                EmailSettings = emailSettings,
                ListaPreciosBase = ConfigurationManager.AppSettings[@"ListaPreciosBase"],
                UseCID = (ConfigurationManager.AppSettings[@"UseCID"] ?? "false").ToLower().Equals("true"),
                CIDSedes = ConfigurationManager.AppSettings[@"CIDSedes"] ?? "",
                CIDPrestaciones = ConfigurationManager.AppSettings[@"CIDPrestaciones"] ?? "",
                UseFacturacionAPI = (ConfigurationManager.AppSettings[@"UseFacturacionAPI"] ?? "true").ToLower().Equals("true"),
                UseCatalogMWAlfabeta = (ConfigurationManager.AppSettings[@"UseCatalogMWAlfabeta"] ?? "true").ToLower().Equals("true"),
                PlanParticularEntRoleID = ConfigurationManager.AppSettings[@"PlanParticularEntRoleID"] != null ? int.Parse(ConfigurationManager.AppSettings[@"PlanParticularEntRoleID"]) : 0,
                CepUrl = ConfigurationManager.AppSettings[@"CepUrl"] ?? "",
                CepUser = ConfigurationManager.AppSettings[@"CepUser"] ?? "",
                CepPassword = ConfigurationManager.AppSettings[@"CepPassword"] ?? "",
                SPInfoPlanOdontologico = ConfigurationManager.AppSettings[@"SPInfoPlanOdontologico"] ?? "",
                SmsServiceUrl = ConfigurationManager.AppSettings[@"SmsServiceUrl"] ?? "",
                ExcludedPlanesEntRoleIDs = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"ExcludedPlanesEntRoleIDs"])
                    ? ConfigurationManager.AppSettings[@"ExcludedPlanesEntRoleIDs"]
                        .Split(',')
                        .Where(s => !string.IsNullOrWhiteSpace(s))
                        .Select(s => int.Parse(s.Trim()))
                        .ToList()
                    : new List<int>()
            }, new SqlConnectionFactory(authCnStr));
        }

        /// <summary>
        /// Builds a role's definition only when all of that role's required keys are non-blank;
        /// otherwise that role's property is never assigned. Optional keys of a built role are
        /// copied without checks and are null when absent. For example, with
        /// AgendableTipoMatriculaXmlPath set but AgendableNroMatriculaXmlPath blank, no Agendable
        /// definition is created and the other Agendable keys are ignored.
        /// </summary>
        private static RoleXmlDefinitions GetRoleXmlDefinitions()
        {
            RoleXmlDefinitions roleXmlDefinitions = new RoleXmlDefinitions();

            // Each flag lists the keys a role cannot be built without. Changing a role's required
            // set means editing its flag here, not its initializer below.
            bool configAgendable = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"AgendableTipoMatriculaXmlPath"]) &&
                                   !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"AgendableNroMatriculaXmlPath"]);
            bool configProfesional = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"ProfesionalTipoMatriculaXmlPath"]) &&
                                     !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"ProfesionalNroMatriculaXmlPath"]);
            // UsuarioWeb needs all four of its alias, celular, email and clave paths; its
            // activation token path is optional.
            bool configUsuarioWeb =
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"UsuarioWebAliasXmlPath"]) &&
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"UsuarioWebCelularXmlPath"]) &&
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"UsuarioWebEmailXmlPath"]) &&
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"UsuarioWebClaveXmlPath"]);
            // Usuario needs only its alias and clave paths. Unlike UsuarioWeb, its email path is
            // optional.
            bool configUsuario =
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"UsuarioAliasXmlPath"]) &&
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"UsuarioClaveXmlPath"]);
            bool configEmpresa = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"EmpresaDescriptionXmlPath"]) &&
                                 !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"EmpresaRazonSocialXmlPath"]);
            // Cobertura, Plan, Prestador, SistemaExterno and Especialidad each depend on their
            // description path alone.
            bool configCobertura =
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"CoberturaDescriptionXmlPath"]);
            bool configPlan =
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"PlanDescriptionXmlPath"]);
            bool configSede =
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"SedeDescriptionXmlPath"]) &&
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"SedeRazonSocialXmlPath"]);
            bool configPrestador = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"PrestadorDescriptionXmlPath"]);
            bool configSistemaExterno = !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"SistemaExternoDescriptionXmlPath"]);
            bool configEspecialidad =
                !string.IsNullOrWhiteSpace(ConfigurationManager.AppSettings[@"EspecialidadDescriptionXmlPath"]);

            if (configAgendable)
            {
                // Only the two matricula paths were required; the stamp, photo, contact, CUIT and
                // province paths may be null.
                roleXmlDefinitions.Agendable = new AgendableXmlDefinition
                {
                    MatriculaTipo = ConfigurationManager.AppSettings[@"AgendableTipoMatriculaXmlPath"],
                    MatriculaNro = ConfigurationManager.AppSettings[@"AgendableNroMatriculaXmlPath"],
                    StampSignature = ConfigurationManager.AppSettings[@"AgendableStampSignatureXmlPath"],
                    StampName = ConfigurationManager.AppSettings[@"AgendableStampNameXmlPath"],
                    StampTitle = ConfigurationManager.AppSettings[@"AgendableStampTitleXmlPath"],
                    Photo = ConfigurationManager.AppSettings[@"AgendablePhotoXmlPath"],
                    Celular = ConfigurationManager.AppSettings[@"AgendableCelularXmlPath"],
                    CUIT = ConfigurationManager.AppSettings[@"AgendableCUITXmlPath"],
                    Email = ConfigurationManager.AppSettings[@"AgendableEmailXmlPath"],
                    ProvinciaID = ConfigurationManager.AppSettings[@"AgendableProvinciaIDXmlPath"],
                };
            }

            if (configProfesional)
            {
                roleXmlDefinitions.Profesional = new ProfesionalXmlDefinition
                {
                    MatriculaTipo = ConfigurationManager.AppSettings[@"ProfesionalTipoMatriculaXmlPath"],
                    MatriculaNro = ConfigurationManager.AppSettings[@"ProfesionalNroMatriculaXmlPath"],
                };
            }

            if (configUsuarioWeb)
            {
                roleXmlDefinitions.UsuarioWeb = new UsuarioWebXmlDefinition
                {
                    Alias = ConfigurationManager.AppSettings[@"UsuarioWebAliasXmlPath"],
                    Celular = ConfigurationManager.AppSettings[@"UsuarioWebCelularXmlPath"],
                    Email = ConfigurationManager.AppSettings[@"UsuarioWebEmailXmlPath"],
                    Clave = ConfigurationManager.AppSettings[@"UsuarioWebClaveXmlPath"],
                    ActivationToken = ConfigurationManager.AppSettings[@"UsuarioWebActivationTokenXmlPath"]
                };
            }

            if (configUsuario)
            {
                roleXmlDefinitions.Usuario = new UsuarioXmlDefinition
                {
                    Alias = ConfigurationManager.AppSettings[@"UsuarioAliasXmlPath"],
                    Email = ConfigurationManager.AppSettings[@"UsuarioEmailXmlPath"],
                    Clave = ConfigurationManager.AppSettings[@"UsuarioClaveXmlPath"],
                    ActivationToken = ConfigurationManager.AppSettings[@"UsuarioActivationTokenXmlPath"]
                };
            }

            if (configEmpresa)
            {
                // Description and RazonSocial were required; the CUIT, connection string and BD
                // paths may be null.
                roleXmlDefinitions.Empresa = new EmpresaXmlDefinition
                {
                    Description = ConfigurationManager.AppSettings[@"EmpresaDescriptionXmlPath"],
                    CUIT = ConfigurationManager.AppSettings[@"EmpresaCUITXmlPath"],
                    RazonSocial = ConfigurationManager.AppSettings[@"EmpresaRazonSocialXmlPath"],
                    ConnectionString = ConfigurationManager.AppSettings[@"EmpresaConnectionStringXmlPath"],
                    BD = ConfigurationManager.AppSettings[@"EmpresaBDXmlPath"],
                };
            }

            if (configCobertura)
            {
                // Only the description path was required; every other Cobertura path is copied
                // as-is and may be null.
                roleXmlDefinitions.Cobertura = new CoberturaXmlDefinition
                {
                    Description = ConfigurationManager.AppSettings[@"CoberturaDescriptionXmlPath"],
                    IDCondicionIVA = ConfigurationManager.AppSettings[@"CoberturaIDCondicionIVAXmlPath"],
                    CantMaxMedicamentosReceta = ConfigurationManager.AppSettings[@"CoberturaCantMaxMedicamentosRecetaXmlPath"],
                    UsaToken = ConfigurationManager.AppSettings[@"CoberturaUsaTokenXmlPath"],
                    Direccion = ConfigurationManager.AppSettings[@"CoberturaDireccionXmlPath"],
                    Cuit = ConfigurationManager.AppSettings[@"CoberturaCuitXmlPath"],
                    Provincia = ConfigurationManager.AppSettings[@"CoberturaProvinciaXmlPath"],
                    RazonSocial = ConfigurationManager.AppSettings[@"CoberturaRazonSocialXmlPath"],
                    Telefono = ConfigurationManager.AppSettings[@"CoberturaTelefonoXmlPath"],
                    IDTipoFacturacion = ConfigurationManager.AppSettings[@"CoberturaIDTipoFacturacionXmlPath"],
                    UsaPad = ConfigurationManager.AppSettings[@"CoberturaUsaPadXmlPath"],
                    EsCopago = ConfigurationManager.AppSettings[@"CoberturaEsCopagoXmlPath"],
                    TieneExcepcion = ConfigurationManager.AppSettings[@"CoberturaTieneExcepcionXmlPath"],
                };
            }

            if (configPlan)
            {
                roleXmlDefinitions.Plan = new PlanXmlDefinition
                {
                    Description = ConfigurationManager.AppSettings[@"PlanDescriptionXmlPath"],
                    Organizacion = ConfigurationManager.AppSettings[@"PlanOrganizationXmlPath"]
                };
            }

            if (configSede)
            {
                // The description and razon social paths decided whether this was built; Telefono
                // and Email may be null.
                roleXmlDefinitions.Sede = new SedeXmlDefinition
                {
                    Description = ConfigurationManager.AppSettings[@"SedeDescriptionXmlPath"],
                    RazonSocial = ConfigurationManager.AppSettings[@"SedeRazonSocialXmlPath"],
                    Telefono = ConfigurationManager.AppSettings[@"SedeTelefonoXmlPath"],
                    Email = ConfigurationManager.AppSettings[@"SedeEmailXmlPath"],
                };
            }

            if (configPrestador)
            {
                roleXmlDefinitions.Prestador = new PrestadorXmlDefinition
                {
                    Description = ConfigurationManager.AppSettings[@"PrestadorDescriptionXmlPath"]
                };
            }

            if (configSistemaExterno)
            {
                // Only the description path was required; the connection string, SOAPURL and BD
                // paths may be null.
                roleXmlDefinitions.SistemaExterno = new SistemaExternoXmlDefinition
                {
                    Description = ConfigurationManager.AppSettings[@"SistemaExternoDescriptionXmlPath"],
                    ConnectionString = ConfigurationManager.AppSettings[@"SistemaExternoConnectionStringXmlPath"],
                    SOAPURL = ConfigurationManager.AppSettings[@"SistemaExternoSOAPURLXmlPath"],
                    BD = ConfigurationManager.AppSettings["SistemaExternoBDXmlPath"],
                };
            }

            if (configEspecialidad)
            {
                roleXmlDefinitions.Especialidad = new EspecialidadXmlDefinition
                {
                    Description = ConfigurationManager.AppSettings[@"EspecialidadDescriptionXmlPath"]
                };
            }

            // Roles whose required keys were missing are left as the RoleXmlDefinitions
            // constructor set them.
            return roleXmlDefinitions;
        }

        /// <summary>
        /// Maps each DatosPersonales field to its appSettings key; every key is optional and reads
        /// as null when absent. Property names and key names differ in places, such as TelefonoPart
        /// reading XMLPathTelefonoParticularNum and Escolaridad reading XMLPathEscolaridade, so
        /// renaming either side must keep the pair in step. The act type ID is passed in so it
        /// matches WebfeelSettings.ActTypeIdDatosPersonales.
        /// </summary>
        private static DatosPersonalesXmlPaths GetDatosPersonalesXmlPaths(int actTypeIDDatosPersonales)
        {
            return new DatosPersonalesXmlPaths
            {
                ActTypeID = actTypeIDDatosPersonales,
                TipoDoc = ConfigurationManager.AppSettings[@"XMLPathTipoDoc"],
                NroDoc = ConfigurationManager.AppSettings[@"XMLPathNroDoc"],
                Cobertura = ConfigurationManager.AppSettings[@"XMLPathCobertura"],
                Planes = ConfigurationManager.AppSettings[@"XMLPathPlanes"],
                Afiliado = ConfigurationManager.AppSettings[@"XMLPathAfiliado"],
                Titularidad = ConfigurationManager.AppSettings[@"XMLPathTitularidad"],
                NroHC = ConfigurationManager.AppSettings[@"XMLPathNroHC"],
                Domicilio = ConfigurationManager.AppSettings[@"XMLPathDomicilio"],
                CodPos = ConfigurationManager.AppSettings[@"XMLPathCodPos"],
                Localidad = ConfigurationManager.AppSettings[@"XMLPathLocalidad"],
                TelefonoPart = ConfigurationManager.AppSettings[@"XMLPathTelefonoParticularNum"],
                TelefonoCelular = ConfigurationManager.AppSettings[@"XMLPathTelefonoCelularNum"],
                TelefonoLaboral = ConfigurationManager.AppSettings[@"XMLPathTelefonoLaboralNum"],
                HorarioTipoContacto = ConfigurationManager.AppSettings[@"XMLPathHorarioTipoContacto"],
                Mail = ConfigurationManager.AppSettings[@"XMLPathMail"],
                VideoLlamada = ConfigurationManager.AppSettings[@"XMLPathVideoLlamada"],
                EstCivil = ConfigurationManager.AppSettings[@"XMLPathEstCivil"],
                Nacionalidad = ConfigurationManager.AppSettings[@"XMLPathNacionalidad"],
                Religion = ConfigurationManager.AppSettings[@"XMLPathReligion"],
                Turnos_Web = ConfigurationManager.AppSettings[@"XMLPathTurnos_Web"],
                CondicionIVA = ConfigurationManager.AppSettings[@"XMLPathCondicionIVA"],
                EsGravado = ConfigurationManager.AppSettings[@"XMLPathEsGravado"],
                CUIT = ConfigurationManager.AppSettings[@"XMLPathCUIT"],
                DocNroTramite = ConfigurationManager.AppSettings[@"XMLPathDocNroTramite"],
                Provincia = ConfigurationManager.AppSettings[@"XMLPathProvincia"],
                DomicilioLaboral = ConfigurationManager.AppSettings[@"XMLPathDomicilioLaboral"],
                CodPosLaboral = ConfigurationManager.AppSettings[@"XMLPathCodPosLaboral"],
                LocalidadLaboral = ConfigurationManager.AppSettings[@"XMLPathLocalidadLaboral"],
                ProvinciaLaboral = ConfigurationManager.AppSettings[@"XMLPathProvinciaLaboral"],
                Pais = ConfigurationManager.AppSettings[@"XMLPathPais"],
                PaisLaboral = ConfigurationManager.AppSettings[@"XMLPathPaisLaboral"],
                HorarioContactoTelefono = ConfigurationManager.AppSettings[@"XMLPathHorarioTipoContacto"],
                MailBR = ConfigurationManager.AppSettings[@"XMLPathMail_BR"],
                OperadoraMatriculaDigito = ConfigurationManager.AppSettings[@"XMLPathOperadoraMatriculaDigito"],
                Operadora = ConfigurationManager.AppSettings[@"XMLPathOperadora"],
                Plano = ConfigurationManager.AppSettings[@"XMLPathPlano"],
                SMSDataAutorizacion = ConfigurationManager.AppSettings[@"XMLPathSMSDataAutorizacion"],
                SMSHorarioDesde = ConfigurationManager.AppSettings[@"XMLPathSMSHorario_Desde"],
                SMSHorarioHasta = ConfigurationManager.AppSettings[@"XMLPathSMSHorario_Hasta"],
                NombreSocial = ConfigurationManager.AppSettings[@"XMLPathNombreSocial"],
                CPF = ConfigurationManager.AppSettings[@"XMLPathCPF"],
                RG = ConfigurationManager.AppSettings[@"XMLPathRG"],
                CPFNo = ConfigurationManager.AppSettings[@"XMLPathCPF_NO"],
                Pasaporte = ConfigurationManager.AppSettings[@"XMLPathPasaporte"],
                DomicilioResidencialDOMCEP = ConfigurationManager.AppSettings[@"XMLPathDomicilioResidencialDOMCEP"],
                ContactoNombre = ConfigurationManager.AppSettings[@"XMLPathContactoNombre"],
                SMSCancela = ConfigurationManager.AppSettings[@"XMLPathSMS_Cancela"],
                ComoConocio = ConfigurationManager.AppSettings[@"XMLPathComoConocio"],
                MailBRNo = ConfigurationManager.AppSettings[@"XMLPathMail_BR_No"],
                AcessoInternet = ConfigurationManager.AppSettings[@"XMLPathAcessoInternet"],
                Profesion = ConfigurationManager.AppSettings[@"XMLPathProfesion"],
                Escolaridad = ConfigurationManager.AppSettings[@"XMLPathEscolaridade"],
                ConjugeNombre = ConfigurationManager.AppSettings[@"XMLPathConjugeNombre"],
                ConjugeCPF = ConfigurationManager.AppSettings[@"XMLPathConjugeCPF"],
                EmpresaNombre = ConfigurationManager.AppSettings[@"XMLPathEmpresaNombre"],
                EmpresaDOMCEP = ConfigurationManager.AppSettings[@"XMLPathEmpresaDOMCEP"],
                TelefonoParticularDDD_BR = ConfigurationManager.AppSettings[@"XMLPathTelefonoParticularDDD_BR"],
                TelefonoParticularNum_BR = ConfigurationManager.AppSettings[@"XMLPathTelefonoParticularNum_BR"],
                TelefonoCelularDDD_BR = ConfigurationManager.AppSettings[@"XMLPathTelefonoCelularDDD_BR"],
                TelefonoCelularNum_BR = ConfigurationManager.AppSettings[@"XMLPathTelefonoCelularNum_BR"],
                TelefonoLaboralDDD_BR = ConfigurationManager.AppSettings[@"XMLPathTelefonoLaboralDDD_BR"],
                TelefonoLaboralNum_BR = ConfigurationManager.AppSettings[@"XMLPathTelefonoLaboralNum_BR"],
            };
        }

        /// <summary>
        /// RiesgoCaida paths follow the same pattern: all are optional and null when missing. Key
        /// names are not derived from property names; for example, BarrerraIdioma reads
        /// XMLPathRiscoQuedaBarreraIdioma.
        /// </summary>
        private static RiesgoCaidaXMLPaths GetRiesgoCaidaXMLPaths()
        {
            return new RiesgoCaidaXMLPaths
            {
                RiscoQuedaSN = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaSN"],
                RiscoQuedaDet = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaDet"],
                CondicionesReligEspiritual = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaCondicionesReligEspiritual"],
                CondicionesImportantesDet = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaCondicionesImportantesDet"],
                BarrerraIdioma = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaBarreraIdioma"],
                BarrerraAuditiva = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaBarreraAuditiva"],
                VulnerabilidadIncapMental = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaVulnerabilidadIncapMental"],
                VulnerabilidadIncapFisica = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaVulnerabilidadIncapFisica"],
                VulnerabilidadIncapEmocional = ConfigurationManager.AppSettings[@"XMLPathRiscoQuedaVulnerabilidadIncapEmocional"],
                BiometriaIsento = ConfigurationManager.AppSettings[@"XMLPathBiometriaIsento"],
            };
        }

        /// <summary>
        /// Three optional paths, null when absent. DerechosDeberesSN reads a key without the
        /// InfoAdmin prefix that the other two use.
        /// </summary>
        private static InfoAdministrativaXMLPaths GetInfoAdministrativaXMLPaths()
        {
            return new InfoAdministrativaXMLPaths
            {
                DireitosDeveresData = ConfigurationManager.AppSettings[@"XMLPathInfoAdminDireitosDeveresData"],
                DireitosDeveresUsuario = ConfigurationManager.AppSettings[@"XMLPathInfoAdminDireitosDeveresUsuario"],
                DerechosDeberesSN = ConfigurationManager.AppSettings[@"XMLPathDerechosDeberes_SN"],
            };
        }

        /// <summary>
        /// Optional ResponsablePaciente paths, null when absent. Keys mostly put Responsavel right
        /// after the XMLPath prefix while properties put it last, so NomeResponsavel reads
        /// XMLPathResponsavelNome.
        /// </summary>
        private static ResponsablePacienteXMLPaths GetResponsablePacienteXMLPaths()
        {
            return new ResponsablePacienteXMLPaths
            {
                NomeResponsavel = ConfigurationManager.AppSettings[@"XMLPathResponsavelNome"],
                ParentescoResponsavel = ConfigurationManager.AppSettings[@"XMLPathResponsavelParentesco"],
                CPFResponsavel = ConfigurationManager.AppSettings[@"XMLPathResponsavelCPF"],
                CPFResponsavelNo = ConfigurationManager.AppSettings[@"XMLPathResponsavelCPF_NO"],
                RGResponsavel = ConfigurationManager.AppSettings[@"XMLPathResponsavelRG"],
                NacionalidadResponsavel = ConfigurationManager.AppSettings[@"XMLPathResponsavelNacionalidad"],
                PasaporteResponsavel = ConfigurationManager.AppSettings[@"XMLPathResponsavelPasaporte"],
                DomicilioDOMCEP = ConfigurationManager.AppSettings[@"XMLPathResponsavelDomicilioDOMCEP"],
                ResponsavelMail = ConfigurationManager.AppSettings[@"XMLPathResponsavelMail_BR"],
                ResponsavelMailBRNo = ConfigurationManager.AppSettings[@"XMLPathResponsavelMail_BR_No"],
            };
        }
    }
}
