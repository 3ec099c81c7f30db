/*
 * Serves patient endpoints over ASP.NET Web API. These cover lookup and search, create and update
 * with a follow-up push to each company that has a connection string, per-company views of
 * external records, and the latest declaration acts. They also cover web-user registration,
 * activation and password flows. Every action builds its repositories and services on the
 * dbContext member per call, so nothing else is kept between requests. Create, export and update
 * write locally first and only then sync externally, folding sync warnings or failures into the
 * returned Resultado instead of failing the call. Search can query twice: once locally, then again
 * after an external fetch when a configuration flag is on.
 */
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Security;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Models;
using Zenmevo.PrestadoresAPI.Services;
using Zenmevo.PrestadoresAPI.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Zenmevo.Webfeel.Application.ExternalIO.ClinicasFenrolor.Models;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros
{
    /// <summary>
    /// Actions marked AllowAnonymous are reachable without an authenticated caller. The write
    /// actions also check for the Usuario role through IsLoggedRole and answer with an error
    /// Resultado or Unauthorized when it is missing.
    /// </summary>
    public class PatientController : WAController
    {
        public PatientController()
            : base()
        {
        }

        /// <summary>
        /// Obtiene los datos de la persona relacionada al rol paciente especificado en la firma. 
        /// </summary>
        [HttpGet]
        public Paciente Get(Int32 EntRoleID)
        {
            var PatientRepo = new PatientRepository(dbContext);
            //Se utiliza este metodo para poder traer de forma correcta los planes y sus historicos de la cobertura
            return PatientRepo.GetConDatosPers(EntRoleID);
        }

        /// <summary>
        /// At least one of NroDoc, IdCita, IdCobertura, NroAfiliado or fullName must be non-blank.
        /// Names and SurNames alone do not pass the check, even though they later replace fullName.
        /// cantidad goes to the repository unchanged, defaulting to 100 here; SearchAnonymous
        /// passes 1.
        /// </summary>
        [HttpGet]
        public async Task<IEnumerable<Paciente>> Search(string NroDoc = null,
            string TipoDoc = null,
            int? IdCita = null,
            int? IdCobertura = null,
            string NroAfiliado = null,
            string fullName = null,
            int cantidad = 100,
            string Sexo = null,
            string DOB = null,
            string Names = null,
            string SurNames = null)
        {
            if (string.IsNullOrWhiteSpace(NroDoc) &&
                !IdCita.HasValue &&
                !IdCobertura.HasValue &&
                string.IsNullOrWhiteSpace(NroAfiliado) &&
                string.IsNullOrWhiteSpace(fullName))
            {
                throw new BusinessException(Textos.SeDebeEspecificarParametroBusqueda);
            }

            var PatientRepo = new PatientRepository(dbContext);
            // The external fetch is on only when the setting exists and equals "true" ignoring
            // case, so a missing value or "1" leaves it off. The same flag is also passed into
            // both repository searches.
            var cleverDmFlag = System.Configuration.ConfigurationManager.AppSettings["CLEVER_DM"];
            var cleverDmEnabled = !string.IsNullOrWhiteSpace(cleverDmFlag) && cleverDmFlag.Equals("true", StringComparison.OrdinalIgnoreCase);

            string sexoDb = null;
            if (!string.IsNullOrWhiteSpace(Sexo))
            {
                // Only the first letter counts after trimming and upper-casing: "female" becomes
                // "F", " m " becomes "M", and "X" leaves sexoDb null so no sex filter is applied.
                var sexoUpper = Sexo.Trim().ToUpperInvariant();
                if (sexoUpper.StartsWith("F"))
                {
                        sexoDb = "F";
                }
                else if (sexoUpper.StartsWith("M"))
                {
                        sexoDb = "M";
                }
            }

            DateTime? fechaNacimiento = null;

            // Parsing uses the invariant culture. A value that does not parse is ignored rather
            // than rejected, and .Date drops any time part so the filter works on whole days.
            if (!string.IsNullOrWhiteSpace(DOB) && DateTime.TryParse(DOB, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal, out var parsedDob))
            {
                fechaNacimiento = parsedDob.Date;
            }

            // Evitar que se concatene "null" cuando faltan apellido o nombre
            SurNames = !string.IsNullOrWhiteSpace(SurNames) ? SurNames : "";
            Names = !string.IsNullOrWhiteSpace(Names) ? Names : "";

            // When either part is present, it overrides any fullName the caller sent. For example,
            // SurNames "X " and Names "Y" give "X-Y", and only Names "Y" gives "-Y".
            if (SurNames != "" || Names != "")
                fullName = SurNames.Trim() + "-" + Names.Trim();

            // This first, purely local result is what the caller gets unless the external pass
            // below completes.
            var pacs = PatientRepo.Search(NroDoc, TipoDoc, IdCita, IdCobertura, NroAfiliado, fullName, sexoDb, cantidad, true, Startup.webApiSettings.CastEntroleString, cleverDmEnabled, fechaNacimiento).ToList();

            try
            {
                // With the flag on, the patient is looked up externally and persisted, and then
                // the same local search is repeated so newly stored rows can appear.
                if (cleverDmEnabled)
                {
                    long? numeroDocumento = null;
                    // A null or non-numeric NroDoc leaves numeroDocumento null, because TryParse
                    // returns false in both cases.
                    if (long.TryParse(NroDoc, out var numDoc))
                    {
                        numeroDocumento = numDoc;
                    }

                    var enfokeService = new EnfokePatientsService(dbContext);
                    var request = new EnfokePatientSearchRequest
                    {
                        TipoDocumento = TipoDoc,
                        NumeroDocumento = numeroDocumento,
                        Nombre = Names,
                        Apellido = SurNames,
                        FechaNacimiento = fechaNacimiento,
                        Genero = Sexo
                    };

                    // The request carries the raw Sexo and the blank-normalized names, not sexoDb
                    // or fullName. The fetch is completed synchronously before the delay starts.
                    enfokeService.FetchAndPersistAsync(request).GetAwaiter().GetResult();
                    // Esperamos 5 segundos para que el paciente sea insertado en la base de datos antes de realizar la busqueda
                    await Esperar(5000);

                    // A new repository is built before requerying. The second search uses
                    // identical arguments and replaces the first list entirely.
                    PatientRepo = new PatientRepository(dbContext);
                    pacs = PatientRepo.Search(NroDoc, TipoDoc, IdCita, IdCobertura, NroAfiliado, fullName, sexoDb, cantidad, true, Startup.webApiSettings.CastEntroleString, cleverDmEnabled, fechaNacimiento).ToList();
                }
            }
            catch (Exception) { }

            // If the external fetch or the second search throws, the exception is dropped and the
            // first local list is returned.
            return pacs;
        }

        /// <summary>
        /// Waits tiempo milliseconds and wraps the value in an Ok result; Search awaits it only for
        /// the delay and discards the result.
        /// </summary>
        public async Task<IHttpActionResult> Esperar(int tiempo)
        {
            await Task.Delay(tiempo);

            return Ok(tiempo);
        }

        [HttpGet]
        [AllowAnonymous]
        public async Task<IEnumerable<Paciente>> SearchAnonymous(string NroDoc = null,
            string TipoDoc = null)
        {
            // Forwards to Search with only the document filters and a count of 1. A blank NroDoc
            // therefore fails Search's parameter check, and the external fetch still runs when the
            // flag is on.
            return await this.Search(NroDoc, TipoDoc, null, null, null, null, 1, null, null, null, null); 
        }

        [HttpGet]
        public async Task<Paciente> ImportPatient(string NroDoc)
        {
            // Imports one patient by document number, always typed "DNI", from the external
            // services across every company with a connection string. The empty last argument is
            // passed as is. Without external IO configured, a plain Exception is thrown.
            if (AppConfig.Instance.HayExternalIO)
            {
                var pacientesIO = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
                var empresas = (new WebfeelRepository(dbContext)).Empresas.GetAll().Where(e => e.TieneConnectionString);

                return pacientesIO.ImportOne(new GenericIdentifier { Type = "DNI", Value = NroDoc }, empresas, "");
            }

            throw new Exception("ExternalIO mal configurado");
        }

        public IEnumerable<EntityRelation> GetPatientRelations(string entityId)
        {
            var relationsRepo = new EntityRelationRepository(dbContext);
            // Both the role list for entityId and the role list for the related side are limited
            // to Paciente and PacientePreexistente, so only patient-to-patient relations come
            // back; the related entity is left unrestricted.
            return relationsRepo.Get(entityId, new List<int> { (int)Roles.Paciente, (int)Roles.PacientePreexistente }, null, new List<int> { (int)Roles.Paciente, (int)Roles.PacientePreexistente });
        }

        [HttpPost]
        public Resultado<Paciente> Post(Paciente paciente)
        {
            var resultado = new Resultado<Paciente>();
            var logger = log4net.LogManager.GetLogger(typeof(PatientController));

            if (paciente == null)
            {
                throw new ArgumentNullException("paciente");
            }
            // Repeats the role check Crear makes, but first logs a warning with the caller's name
            // and the first document before refusing.
            if (!IsLoggedRole(Roles.Usuario))
            {
                var doc = paciente.Documentos?.FirstOrDefault();
                logger.Warn($"Intento de crear paciente sin rol Usuario. Usuario: {User?.Identity?.Name}, Documento: {doc?.Type} {doc?.Value}");
                resultado.setError(Textos.UsuarioNoAutorizado);

                return resultado;
            }

            return this.Crear(paciente);
        }

        /// <summary>
        /// Creates the patient locally, then syncs externally, but only if the local creation
        /// succeeded and external IO is configured. A local failure returns an error Resultado with
        /// no content. A sync failure keeps the OK status but adds a notice, and the stored patient
        /// is returned in both sync outcomes.
        /// </summary>
        [HttpPost]
        public Resultado<Paciente> Crear(Paciente paciente)
        {
            var resultado = new Resultado<Paciente>();
            var logger = log4net.LogManager.GetLogger(typeof(PatientController));

            if (paciente == null)
            {
                throw new ArgumentNullException("paciente");
            }
            if (!IsLoggedRole(Roles.Usuario))
            {
                resultado.setError(Textos.UsuarioNoAutorizado);
                return resultado;
            }

            // The role is forced to Paciente whatever the client sent.
            paciente.RoleID = (int)Roles.Paciente;

            try
            {
                var patientService = new PatientService(dbContext);
                // The logged Usuario role's EntRoleID is passed as the acting entity; the
                // null-conditional makes it null if that role lookup returns nothing.
                patientService.Create(paciente, AppConfig.Instance.AppName, LoggedRole(Roles.Usuario)?.EntRoleID);
                resultado.setOK();
            }
            catch (BusinessException ex)
            {
                var doc = paciente.Documentos?.FirstOrDefault();
                logger.Warn($"Error de negocio al crear paciente. Documento: {doc?.Type} {doc?.Value}. Error: {ex.Message}", ex);
                
                // Manejo específico para diferentes tipos de errores de negocio
                if (ex.Message.Contains("DocumentoYaExiste") || ex.Message.Contains("ya existe"))
                {
                    resultado.setError($"El paciente con documento {doc?.Type} {doc?.Value} ya se encuentra registrado en el sistema.");
                }
                else if (ex.Message.Contains("DocumentoDuplicado"))
                {
                    resultado.setError("No se puede registrar el paciente con documentos duplicados. Por favor, verifique la información ingresada.");
                }
                else if (ex.Message.Contains("CoberturaDuplicada"))
                {
                    resultado.setError("No se puede asignar la misma cobertura más de una vez al paciente.");
                }
                else if (ex.Message.Contains("SeDebeEspecificarCobertura"))
                {
                    resultado.setError("Debe especificar al menos una cobertura para el paciente.");
                }
                else
                {
                    // Para cualquier otro error de negocio, mostrar el mensaje amigable
                    resultado.setError(ex.Message);
                }
                
                // Returning here skips the external sync, so only patients created locally are
                // ever pushed out.
                return resultado;
            }
            catch (Exception ex)
            {
                var doc = paciente.Documentos?.FirstOrDefault();
                logger.Error($"Error técnico al crear paciente. Documento: {doc?.Type} {doc?.Value}, Nombre: {paciente.FullName}. Error: {ex.Message}", ex);
                resultado.setError("Ocurrió un error al intentar crear el paciente.");
                return resultado;
            }

            if (AppConfig.Instance.HayExternalIO)
            {
                var empresas = (new WebfeelRepository(dbContext)).Empresas.GetAll().Where(e => e.TieneConnectionString);
                if (empresas.Any())
                {
                    var avisos = new List<string>();
                    try
                    {
                        var pacientesIO = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
                        avisos = pacientesIO.CreatePatient(paciente, empresas);
                        // Warnings from the push replace the OK status only when there are any;
                        // otherwise the setOK above stands.
                        if (avisos.Any()) resultado.setOKConListaDeAvisos(avisos);
                    }
                    catch (Exception ex)
                    {
                        var doc = paciente.Documentos?.FirstOrDefault();
                        logger.Error($"Error al sincronizar paciente con SGH. Documento: {doc?.Value}. Error: {ex.Message}", ex);
                        resultado.setOKConAvisos("El paciente fue creado correctamente, pero no se pudo sincronizar con el sistema externo. ");
                    }
                }
            }
            resultado.contenido = paciente;
            return resultado;
        }

        [HttpGet]
        public Resultado<Paciente> ExportPatient(int pacID)
        {
            var resultado = new Resultado<Paciente>();
            if (!IsLoggedRole(Roles.Usuario))
            {
                resultado.setError(Textos.UsuarioNoAutorizado);
                return resultado;
            }

            var patientRepository = new PatientRepository(dbContext);
            // Uses the same lookup as Get with the given identifier. A missing patient ends with
            // an error Resultado before any external call.
            var paciente = patientRepository.GetConDatosPers(pacID);
            if (paciente == null)
            {
                resultado.setError("No se encontró el paciente solicitado. Verifique el identificador e intente nuevamente.");
                return resultado;
            }

            var empresas = (new WebfeelRepository(dbContext)).Empresas.GetAll().Where(e => e.TieneConnectionString);
            if (empresas.Any())
            {
                var avisos = new List<string>();
                try
                {
                    var pacientesIO = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
                    // A push failure is reported as a notice on an otherwise successful result
                    // rather than as an error.
                    avisos = pacientesIO.CreatePatient(paciente, empresas);
                    if (avisos.Any()) resultado.setOKConListaDeAvisos(avisos);
                }
                catch (Exception)
                {
                    resultado.setOKConAvisos("El paciente fue exportado, pero no se pudo sincronizar con el sistema externo.");
                }
            }

            resultado.contenido = paciente;
            return resultado;
        }

        /// <summary>
        /// Needs exactly one document, with both type and value filled; otherwise a
        /// BusinessException is raised. The unauthenticated case returns a 401 result instead of
        /// throwing.
        /// </summary>
        public IHttpActionResult FindOrCreate(Paciente paciente)
        {
            if (paciente == null) throw new ArgumentNullException("paciente");
            if (!IsLoggedRole(Roles.Usuario)) return Unauthorized();
            if (paciente.Documentos == null || paciente.Documentos.Count() != 1) throw new BusinessException(Textos.ParametrosIncorrectos);
            var doc = paciente.Documentos.Single();
            if (String.IsNullOrWhiteSpace(doc.Type) || String.IsNullOrWhiteSpace(doc.Value)) throw new BusinessException(Textos.ParametrosIncorrectos);

            var PatientRepo = new WebfeelRepository(dbContext).Patients;
            // Searches by that document with a limit of 1000 rows and no other filters.
            var patEncontrados = PatientRepo.Search(doc.Value, doc.Type, null, null, null, null, null, 1000, true);
            if (patEncontrados.Any())
            {
                // Tomamos el paciente mas nuevo
                paciente = patEncontrados.OrderByDescending<Paciente, DateTime?>(p => p.FechaActoDatos).First();
            }
            else
            {
                //el paciente no exite y debe crearse dentro del sistema
                paciente.RoleID = (int)Roles.Paciente;
                var pacienteService = new PatientService(dbContext);
                // The created patient object is what gets returned, with the RoleID set above.
                pacienteService.Create(paciente, AppConfig.Instance.AppName, LoggedRole(Roles.Usuario)?.EntRoleID);
            }
            return Ok(paciente);
        }

        /// <summary>
        /// Exceptions from the local update are not caught and reach the caller. Only the external
        /// sync below is wrapped, and its failure becomes a notice on an OK result.
        /// </summary>
        public Resultado Put(Paciente paciente)
        {
            var resultado = new Resultado<Paciente>();

            if (paciente == null)
            {
                throw new ArgumentNullException("paciente");
            }
            if (!IsLoggedRole(Roles.Usuario))
            {
                resultado.setError(Textos.UsuarioNoAutorizado);

                return resultado;
            }

            paciente.RoleID = (int)Roles.Paciente;
            var pacienteService = new PatientService(dbContext);
            // UseCollate is passed to both the local update and the external sync, so both apply
            // the same collation setting.
            pacienteService.Update(paciente, AppConfig.Instance.AppName, LoggedRole(Roles.Usuario).EntRoleID, Startup.webApiSettings.UseCollate);
            resultado.setOK();
            var empresas = (new WebfeelRepository(dbContext)).Empresas.GetAll().Where(e => e.TieneConnectionString);
            if (empresas.Any())
            {
                var avisos = new List<string>();
                try
                {
                    var pacientesIO = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
                    avisos = pacientesIO.UpdatePatient(paciente, empresas, Startup.webApiSettings.UseCollate);
                    if (avisos.Any()) resultado.setOKConListaDeAvisos(avisos);
                }
                catch (Exception)
                {
                     resultado.setOKConAvisos("El paciente fue actualizado correctamente, pero no se pudo sincronizar con el sistema externo. ");
                }
            }

            return resultado;
        }

        [HttpGet]
        public IEnumerable<PacienteEmpresaExternaDTO> GetPacienteClinicas(int pacID)
        {
            // With no company having a connection string, the action returns null. Otherwise it
            // returns one entry per company, so the Any check below is always true on that path.
            var empresas = (new WebfeelRepository(dbContext)).Empresas.GetAll().Where(e => e.TieneConnectionString);
            if (empresas.Any())
            {
                // A missing local patient raises a BusinessException before any external
                // connection is opened.
                var paciente = new PatientRepository(dbContext).GetConDatosPers(pacID)
                    ?? throw new BusinessException("No se encontró el paciente solicitado. Verifique el identificador e intente nuevamente.");
                var patientsIO = new List<PacienteEmpresaExternaDTO>();
                foreach (var empresa in empresas)
                {
                    // Each company gets its own connection, which is disposed after its entry is
                    // built.
                    using (var conn = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa))
                    {
                        // Only the first document is used for the external search, so the patient
                        // needs at least one document.
                        var doc = paciente.Documentos.First();

                        // Only the first external match is used, cast to the concrete external
                        // patient type; with no match it is null.
                        var patExterno = (PacienteSGH)AppConfig.Instance.ExternalIOFactory.GetPacientesExternalIO(conn).SearchPacienteByDoc(doc.Type,doc.Value).FirstOrDefault();
                        var relationsRepo = new EntityRelationRepository(dbContext);
                        // Looks up the company's ObraSocial relation to this patient on either
                        // patient role, as of today; it is null when none is found.
                        var relation = relationsRepo.Get(empresa.EntityID, new List<int> { (int)Roles.ObraSocial }, paciente.EntityID, new List<int> { (int)Roles.Paciente, (int)Roles.PacientePreexistente }, null, null, DateTime.Today).FirstOrDefault();

                        // Buscar la cobertura con este ID en el sistema
                        Cobertura coberturaMapping = null; 
                        if (patExterno != null)
                        {
                            // The external coverage id is mapped to a local coverage for this
                            // company. SingleOrDefault throws if more than one local coverage
                            // carries that external id.
                            coberturaMapping = new CoberturasRepository(dbContext, "DENOMINACION").GetByExternalID(patExterno.cobertura_id.ToString(), empresa.EntityID).SingleOrDefault();
                            if (coberturaMapping != null)
                            {
                                // The coverage's Planes is replaced by just the mapped plan, or
                                // set to null when the external plan has no local match.
                                var planesPat = new PlanesRepository(dbContext, "PLAN").GetByExternalID(patExterno.planes, coberturaMapping.EntRoleID, empresa.EntityID).FirstOrDefault();
                                coberturaMapping.Planes = planesPat != null ? new List<Plan> { planesPat } : null;
                            }
                        }

                        // An entry is added even when no external patient was found, carrying only
                        // the company and the relation.
                        patientsIO.Add(new PacienteEmpresaExternaDTO { Empresa = empresa, Paciente = patExterno, MapeoCobertura = coberturaMapping, Relacion = relation });
                    }

                }
                if (patientsIO.Any())
                {
                    return patientsIO;
                }

            }
            return null;
        }

        [HttpGet]
        public ActDTO GetLatestDS(int paciente)
        {
            // Latest act of the sworn-declaration type for the given patient.
            return new PatientService(dbContext).GetLatestDS(paciente, (int)ActTypes.DeclaracionJurada);
        }

        [HttpGet]
        public ActDTO GetLatestByActType(int paciente, int ActTypeID)
        {
            // Same lookup as GetLatestDS, with the act type chosen by the caller.
            return new PatientService(dbContext).GetLatestDS(paciente, ActTypeID);
        }

        [HttpGet]
        public DSC_DTO GetLatestDSC(int EntRolId)
        {
            // A missing COVID health declaration is turned into a BusinessException instead of a
            // null response.
            var dsc = new PatientService(dbContext).GetLatestDS(EntRolId, (int)ActTypes.DeclaracionSaludCovid);

            if (dsc == null)
            {
                throw new BusinessException("No se encontro ninguna declaración de salud.");
            }

            // fechaProgramaCovid is the server time of this request, not a stored value;
            // fechaCargaFormulario comes from the act's last update.
            return new DSC_DTO { 
                                    dsc = dsc, 
                                    fechaProgramaCovid = DateTime.Now,
                                    fechaCargaFormulario = dsc.LastUpdateDT
                                };
        }

        /// <summary>
        /// Response shape for GetLatestDSC; its public fields are serialized as they are.
        /// </summary>
        public class DSC_DTO
        {
            public ActDTO dsc;
            public DateTime fechaProgramaCovid;
            public DateTime fechaCargaFormulario;
        }


        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> RegisterPacienteUsuario(PatientWebUserRegistrationModel patientUser)
        {
            // Registers the web user with patient handling set to Ninguno and false for the flag.
            // The client URL and the email sender settings come from configuration.
            var registered = await new PatientWebUserService(dbContext).RegistrarAsync(patientUser, ManejoPaciente.Ninguno, false, Startup.webApiSettings.UrlCliente, AppConfig.Instance.WebfeelSettings.EmailSettings.EmailSenderConfig, AppConfig.Instance.WebfeelSettings.EmailSettings.Remitente);

            return Ok(registered);
        }

        [HttpPut]
        public async Task<IHttpActionResult> UpdateContactoPacienteUsuario(string email = null, string celular = null)
        {       
            string alias = User.Identity.Name;
            var webUserRepo = new WebUsersRepository(dbContext);
            var patientUserService = new PatientWebUserService(dbContext);

            var webUser = webUserRepo.GetByAlias(alias).FirstOrDefault();

            // The contact update targets the authenticated caller by alias, with
            // approvedSubscriber set to true. Null email or celular values are passed to the
            // service as they are.
            await patientUserService.UpdateContacto(alias, email, celular, approvedSubscriber: true).ConfigureAwait(false);

            return Ok();
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> ActivatePacienteUsuario([FromUri]string t)
        {
            // Activates the web user tied to token t.
            await new PatientWebUserService(dbContext).Activar(t);

            return Ok();
        }

        [HttpGet]
        [AllowAnonymous]
        public Paciente RegistrationSearch(string NroDoc, string TipoDoc)
        {
            // Both document number and type are required.
            if (string.IsNullOrWhiteSpace(NroDoc))
            {
                throw new ArgumentException("message", nameof(NroDoc));
            }

            if (string.IsNullOrWhiteSpace(TipoDoc))
            {
                throw new ArgumentException("message", nameof(TipoDoc));
            }

            var PatientRepo = new PatientRepository(dbContext);

            // At most one patient may match the document. More than one raises a
            // BusinessException, and none returns null.
            var pacientes = PatientRepo.Search(NroDoc, TipoDoc).ToList();

            //pudiendo encontrarse hasta un maximo de 1 paciente
            if (pacientes.Count > 1)
            {
                throw new BusinessException(ErroresInternos.BusquedaPacienteDocumentoRepetido);
            }

            return pacientes.SingleOrDefault();
        }


        [HttpGet]
        [AllowAnonymous]
        public IHttpActionResult CheckExistanceAliasOMail(string aliasMail)
        {
            if (string.IsNullOrWhiteSpace(aliasMail))
            {
                throw new ArgumentException("message", nameof(aliasMail));
            }

            var webUserRepo = new WebUsersRepository(dbContext);

            var userList = webUserRepo.GetUsuarioByAliasOMail(aliasMail);

            // Any existing user with that alias or email raises a BusinessException, so an Ok
            // response means the value is free.
            if (userList.Count != 0)
            {
                throw new BusinessException(ErroresInternos.AliasOMailRepetido);
            }

            return Ok();
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> InitResetPassword(string docAliasMail)
        {
            var webUserRepo = new WebUsersRepository(dbContext);
            var PatientRepo = new PatientRepository(dbContext);

            if (string.IsNullOrWhiteSpace(docAliasMail))
            {
                throw new BusinessException();
            }

            // Email settings are required before any lookup, because the reset flow sends a
            // message.
            if (AppConfig.Instance.WebfeelSettings.EmailSettings == null)
            {
                throw new BusinessException(ErroresInternos.ConfiguracionIncorrecta);
            }

            // An exact single match by alias or email is used directly. Zero or several matches
            // fall back to treating the input as a document number.
            var userList = webUserRepo.GetUsuarioByAliasOMail(docAliasMail);
            if (userList == null || userList.Count != 1)
            {
                //creamos un filtro y buscamos
                var pacientes = PatientRepo.Search(docAliasMail).ToList();

                if (pacientes.Count > 1)
                {
                    throw new BusinessException(ErroresInternos.BusquedaPacienteDocumentoRepetido);
                }

                if (pacientes.Count == 0)
                {
                    return NotFound();
                }

                // Uses the web users linked to the patient's entity; with none, the result is 404.
                userList = webUserRepo.GetByEntityID(pacientes.First().EntityID);
                if (userList == null || userList.Count == 0)
                {
                    return NotFound();
                }
            }
            // When several users remain, the first one is used.
            var usuarioWeb = userList.First();

            await new PatientWebUserService(dbContext).InitResetPassword(usuarioWeb, Startup.webApiSettings.UrlCliente, AppConfig.Instance.WebfeelSettings.EmailSettings.EmailSenderConfig, AppConfig.Instance.WebfeelSettings.EmailSettings.Remitente);

            return Ok();
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> ResetPassword(string t, string pwd)
        {
            var patientUserService = new PatientWebUserService(dbContext);
            // Finds the user by reset token, then stores the hash of the new password.
            var user = patientUserService.GetUserByToken(t);

            await patientUserService.ChangePassword(user, SecurityService.HashPassword(pwd));

            return Ok();
        }

        /// <summary>
        /// Request body for ChangePassword.
        /// </summary>
        public class ChangePasswordParams
        {
            public string currentPwd;
            public string newPwd;
        }

        [HttpPost]
        public async Task<IHttpActionResult> ChangePassword([FromUri] string alias, [FromBody] ChangePasswordParams claves)
        {
            var webUserRepo = new WebUsersRepository(dbContext);
            var patientUserService = new PatientWebUserService(dbContext);
            // A missing body leaves both passwords null.
            string currentPwd = claves?.currentPwd, newPwd = claves?.newPwd;

            var user = webUserRepo.GetByAlias(alias).FirstOrDefault();
            // The same message is used for an unknown alias and for a wrong current password.
            if (user == null || !SecurityService.VerifyHashedPassword(user.HashedPassword, currentPwd))
            {
                throw new BusinessException("The user name or password is incorrect.");
            }

            user.Clave = currentPwd;

            await patientUserService.ChangePassword(user, SecurityService.HashPassword(newPwd));

            return Ok();
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> FetchFromEnfoke([FromBody] EnfokePatientSearchRequest request)
        {
            // Validaciones mínimas y claras
            if (request == null)
                return BadRequest("El body de la solicitud no puede ser nulo");

            // Only DNI is accepted, compared ignoring case.
            if (string.IsNullOrWhiteSpace(request.TipoDocumento) || !string.Equals(request.TipoDocumento, "DNI", StringComparison.OrdinalIgnoreCase))
                return BadRequest("Solo se permite tipoDocumento = 'DNI'");

            // A lifted comparison on a null NumeroDocumento is false, so null is rejected along
            // with zero and negatives.
            if (!(request.NumeroDocumento > 0))
                return BadRequest("numeroDocumento debe ser mayor a cero");

            var service = new EnfokePatientsService(dbContext);

            var ids = await service.FetchAndPersistAsync(request).ConfigureAwait(false);

            // The response reports how many ids the fetch returned, together with the ids
            // themselves.
            return Ok(new
            {
                inserted = ids.Count,
                ids
            });
        }

        [HttpGet]
        public async Task<IHttpActionResult> GetPlanInfo(string Credencial, string CodBeneficiario)
        {
            var service = new PatientService(dbContext);
            // Returns whatever the service builds from the credential and beneficiary code,
            // wrapped in a 200 result.
            var resultado = await service.GetPlanInfoAsync(Credencial, CodBeneficiario);
            return Ok(resultado);
        }
        // ============================================
        // ENVIO SMS
        // ============================================
        [HttpPost]
        public async Task<IHttpActionResult> SendSms([FromBody] SendSms request)
        {
            // Both phone and message must be non-blank.
            if (request == null || string.IsNullOrWhiteSpace(request.Telefono) || string.IsNullOrWhiteSpace(request.Mensaje))
                return BadRequest("O telefone e a mensagem são obrigatórios.");

            var service = new PatientService(dbContext);
            var resultado = await service.EnviarSms(request.Telefono, request.Mensaje);

            // A false result from the send is answered with 502 Bad Gateway and a failure flag in
            // the body.
            if (resultado)
                return Ok(new { sucesso = true, mensagem = "O SMS foi enviado com sucesso." });
            else
                return Content(HttpStatusCode.BadGateway, new { sucesso = false, mensagem = "Erro ao enviar o SMS." });
        }
    }
}
