/*
 * Sends electronic prescriptions to an external HTTP API whose base URL comes from the
 * "RecetaElectronicaAPI" app setting. The same service also asks that API for prescription or
 * indication PDFs and has it email them to the patient. SendRecetaAPI first gathers the
 * consultation's doctor, patient, coverage, sede and diagnosis through GetOrderData. It then fills
 * a PrescriptionDTO through CargarMedicamentos, CargarPaciente and CargarPracticante. Every call
 * except SendRecetaAsync fetches a fresh bearer token from GetTokenAsync before its POST. Failures
 * inside the HTTP exchange are logged and turned into an error Resultado or an empty RecetaPdf
 * rather than thrown. All repositories share the DBContext passed to the constructor.
 */
using AutoMapper;
using log4net;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.PrestadoresAPI.Models.RecetaElectronica;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos.Orders;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Dynamic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml;

namespace Zenmevo.PrestadoresAPI.Services
{
    /// <summary>
    /// Prescription gateway built on a single DBContext; every repository and IO helper it creates
    /// receives that same context instance.
    /// </summary>
    class RecetaElectronicaServices : ServiceWithDbContext
    {
        /// <summary>
        /// Entity lookups for sedes, companies, patients, agendables and coverages in
        /// SendRecetaAPI, CargarPracticante, GeneratePdf and SendMailAsync.
        /// </summary>
        private protected readonly WebfeelRepository webfeelRepository;
        /// <summary>
        /// Used only by SendMailAsync, which relies on its own GetOrderData rather than the private
        /// one in this class.
        /// </summary>
        private protected readonly OrderServices orderServices;
        /// <summary>
        /// Kept so CargarMedicamentos can pass its Connection and Transaction to MedicamentIO and
        /// GetOrderData can build an ActRepository.
        /// </summary>
        private readonly DBContext webfeelCtx;

        /// <summary>
        /// Every collaborator is created from the same dBContext argument, so all lookups in this
        /// service go through one context.
        /// </summary>
        public RecetaElectronicaServices(DBContext dBContext) : base(dBContext)
        {
            orderServices = new OrderServices(dBContext);
            webfeelRepository = new WebfeelRepository(dBContext);
            webfeelCtx = dBContext;
        }

        /// <summary>
        /// Builds a PrescriptionDTO for the consultation act and sede, posts it with a bearer token
        /// to /Prescription/RegistrarReceta, and returns the API's own result mapped into a
        /// Resultado. It starts as OK and returns early with a warning, making no lookup or HTTP
        /// call, when there are no medications.
        /// </summary>
        public async Task<Resultado> SendRecetaAPI(Models.RecetaElectronica.RecetaElectronicaDTO recetaElectronica)
        {
            var dtoAPI = new PrescriptionDTO();

            var res = new Resultado();
            res.setOK();

            // A null list and an empty list are treated the same way.
            if (recetaElectronica.Medicaments == null ||
                !recetaElectronica.Medicaments.Any())
            {
                res.setOKConAvisos("No hay medicamentos presentes en la firma, esta receta no se enviará.");
                return res;
            }

            // This lookup, the DTO building and the serialization all run before the try block, so
            // exceptions raised here reach the caller instead of becoming an error Resultado.
            var (agendable, paciente, cobertura, sede, nroAfiliado, diagnostico) = GetOrderData(recetaElectronica.ActID, recetaElectronica.EntRoleSede);

            dtoAPI.NumeroReceta = recetaElectronica.NroReceta;
            dtoAPI.CoberturaID = cobertura.EntityID;
            dtoAPI.PlanID = paciente.PlanERID.ToString();
            dtoAPI.SedeID = recetaElectronica.EntRoleSede.ToString();
            dtoAPI.SedeDescription = sede.Description;

            // The HashSet removes repeated ids, so ["A","B","A"] becomes two ids and each
            // medicament is loaded only once.
            var medicamentsId = new HashSet<string>(recetaElectronica.Medicaments).ToList();

            // Each Cargar helper fills part of the same dtoAPI instance and returns it.
            dtoAPI = CargarMedicamentos(dtoAPI, medicamentsId);

            dtoAPI = CargarPaciente(dtoAPI, nroAfiliado, paciente, recetaElectronica);

            // Passes the sede's nullable EntRoleID, so the licence type is chosen from the sede's
            // locality whenever that id is set.
            dtoAPI = CargarPracticante(dtoAPI, agendable, sede.EntRoleID);

            // Finds a relation between an entity in the Empresa role and the sede entity in the
            // Sede role; the first match is used.
            var empresaRelation = webfeelRepository.EntityRelations.Get(
                    null,
                    new[] { (int)Roles.Empresa },
                    sede.EntityID,
                    new[] { (int)Roles.Sede }
                   ).FirstOrDefault();

            Empresa empresa = webfeelRepository.Empresas.Get(empresaRelation.EntityID);

            dtoAPI.EmpresaID = empresa.EntRoleID.ToString();
            dtoAPI.EmpresaDescription = empresa.Description;
            dtoAPI.EmpresaCUIT = empresa.CUIT;
            dtoAPI.Diagnostico = diagnostico;

            // JavaScriptSerializer writes the DTO's public properties under their C# names.
            JavaScriptSerializer jsonSer = new JavaScriptSerializer();
            var json = jsonSer.Serialize(dtoAPI);

            using HttpClient client = new HttpClient();

            try
            {
                // A new token is requested for every send; if the token call fails,
                // EnsureSuccessStatusCode throws and the catch below handles it.
                TokenDTO token = await GetTokenAsync();

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);

                string URL = ConfigurationManager.AppSettings["RecetaElectronicaAPI"] + "/Prescription/RegistrarReceta";

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                GetLogger().Debug("RecetaElectronicaService url => " + URL);
                GetLogger().Debug("RecetaElectronicaService request => " + json);

                using HttpResponseMessage response = await client.PostAsync(URL, content);

                var jsonLogData = await response.Content.ReadAsStringAsync();

                // The body is deserialized whatever the HTTP status, so the API's own payload
                // decides the outcome.
                ResultadoDTO responseDTOAPI = JsonConvert.DeserializeObject<ResultadoDTO>(jsonLogData);

                // The mapper copies ResultadoDTO members onto Resultado members with matching
                // names, and the mapped object replaces res entirely.
                var configuration = new MapperConfiguration(cfg =>
                {
                    cfg.CreateMap<ResultadoDTO, Resultado>();
                });

                var mapper = configuration.CreateMapper();
                res = mapper.Map<ResultadoDTO, Resultado>(responseDTOAPI);

                GetLogger().Debug("RecetaElectronicaService response =>" + jsonLogData);

            }
            catch (Exception e)
            {
                // Any failure in token retrieval, posting, reading or mapping ends here with a
                // retry message for the user.
                GetLogger().Error("Error enviando a la receta electrónica", e);
                res.setError("Hubo un problema con la conexion a receta electrónica, intente de nuevo.");
            }

            return res;
        }
        /// <summary>
        /// Fills each medication of recetaElectronica with reasonCodeText and codingAlfabeta from
        /// the entry in medicamentos that has the same EntityID. It then posts the DTO without an
        /// authorization header to /Osde/RegistrarReceta and returns OK with the raw body, or ERROR
        /// with a message.
        /// </summary>
        public async Task<Resultado> SendRecetaAsync(
            Models.RecetaElectronicaDTO recetaElectronica,
            IEnumerable<dynamic> medicamentos)
        {
            var res = new Resultado();
            try
            {
                // Changes the caller's medication objects in place; a medication without a
                // matching entry keeps its current values.
                foreach (DatosMedicamentoDTO medicamentoReceta in recetaElectronica.Medications)
                {
                    // Members are bound at runtime, so an entry lacking EntityID or the read
                    // fields throws, and the catch below handles it.
                    dynamic farmaco = medicamentos.FirstOrDefault(m => m.EntityID == medicamentoReceta.EntityID);
                    if (farmaco != null)
                    {
                        medicamentoReceta.ReasonCode = farmaco.reasonCodeText;
                        medicamentoReceta.codingAlfabeta = farmaco.codingAlfabeta;
                    }
                }
                
                JavaScriptSerializer jsonSer = new JavaScriptSerializer();
                var json = jsonSer.Serialize(recetaElectronica);

                using HttpClient client = new HttpClient();

                string URL = ConfigurationManager.AppSettings["RecetaElectronicaAPI"] + "/Osde/RegistrarReceta";

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                using HttpResponseMessage response = await client.PostAsync(URL, content);

                var jsonLogData = await response.Content.ReadAsStringAsync();

                RecetaElectronicaResponse responseDTOAPI = JsonConvert.DeserializeObject<RecetaElectronicaResponse>(jsonLogData);
                // Counts as an error when the HTTP status is not successful or the body's status
                // field is "400" or "500". For example, HTTP 200 with status "400" still yields
                // ERROR.
                if (!response.IsSuccessStatusCode || responseDTOAPI.status == "400" || responseDTOAPI.status == "500")
                {
                    res.estado = Resultado.Estado.ERROR;
                    // Uses the raw body when the response has no title or could not be
                    // deserialized into an object.
                    res.contenido = responseDTOAPI?.title ?? jsonLogData;
                }
                else
                {
                    res.estado = Resultado.Estado.OK;
                    res.contenido = jsonLogData;
                }
            }
            catch (Exception e)
            {
                ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
                log.Error("Error enviando a Farmalink", e);
                res.setError("Hubo un problema con el envío de la receta, intente de nuevo.");
            }

            return res;
        }

        /// <summary>
        /// Loads the medicaments through MedicamentIO on the context's connection and transaction
        /// and replaces Medications with one entry per loaded row. RecetarCantidad must have a
        /// value, or reading it throws.
        /// </summary>
        private PrescriptionDTO CargarMedicamentos(PrescriptionDTO dtoAPI, IEnumerable<string> medicamentsId)
        {
            var medicamentIO = new MedicamentIO(webfeelCtx.Connection,webfeelCtx.Transaction);
            var medicamentos = medicamentIO.GetMany(medicamentsId);
            dtoAPI.Medications = new List<MedicationDTOV2>();
            foreach (var item in medicamentos)
            {
                var auxMedications = new MedicationDTOV2();

                auxMedications.Quantity = item.RecetarCantidad.Value;
                auxMedications.CodingAlfabeta = item.COD_ITEM;
                auxMedications.CodBarra = item.COD_BARRA;
                auxMedications.CodeDroga = item.CD_MONODROGA;
                auxMedications.Troquel = item.TROQUEL;
                auxMedications.NombreDroga = item.PrincipioAct_Code;
                // Only an Adherence value of 1 marks a prolonged treatment; any other value gives
                // false.
                auxMedications.ProlongedTreatment = item.Adherence == 1;

                dtoAPI.Medications.Add(auxMedications);
            }
            return dtoAPI;
        }
        /// <summary>
        /// Copies the patient's identity into a new PatientDTOV2. The patient needs at least one
        /// document and one coverage, because First throws on an empty list.
        /// </summary>
        private PrescriptionDTO CargarPaciente(PrescriptionDTO dtoAPI, string nroAfiliado, Paciente paciente, Models.RecetaElectronica.RecetaElectronicaDTO recetaElectronica)
        {
            var auxPaciente = new PatientDTOV2();

            auxPaciente.NumeroSocio = nroAfiliado;
            // The diabetic flag comes from the incoming request, not from the stored patient.
            auxPaciente.EsDiabetico = recetaElectronica.EsDiabeticos;
            auxPaciente.Nombre = paciente.Names;
            auxPaciente.Apellido = paciente.SurNames;
            auxPaciente.Dni = paciente.Documentos.First().Value;
            auxPaciente.Plan = paciente.PlanDescrip;
            auxPaciente.Cobertura = paciente.Coberturas.First().Financiador.Description;
            auxPaciente.Genero = paciente.Sexo;
            // A birth date of 5 March 1980 is sent as "05/03/1980".
            auxPaciente.DOB = paciente.DOB.ToString("dd/MM/yyyy");

            dtoAPI.Patient = auxPaciente;

            return dtoAPI;
        }
        /// <summary>
        /// Chooses the licence type and number. With a sede, a sede in "CABA" gives type "N" and
        /// the national number, falling back to the provincial number when the national one is
        /// empty; any other locality gives "P" and the provincial number. Without a sede,
        /// MatriculaTipo "1" or "Nacional" (any case) gives "N"; any other value gives "P"; the
        /// number is MatriculaNro.
        /// </summary>
        private PrescriptionDTO CargarPracticante(PrescriptionDTO dtoAPI, Agendable agendable, int? sedeId)
        {
            var auxPractitioner = new PractitionerDTOV2();

            if (sedeId != null)
            {
                var sede = this.webfeelRepository.Sedes.Get(sedeId.Value);
                auxPractitioner.TipoMatricula = sede.Domicilio.Localidad == "CABA"
                    ? "N"
                    : "P";

                auxPractitioner.NumeroMatricula = sede.Domicilio.Localidad == "CABA" &&
                                                  !String.IsNullOrEmpty(agendable.MatriculaNacionalNro)
                    ? agendable.MatriculaNacionalNro
                    : agendable.MatriculaProvincialNro;
            }
            else
            {
                auxPractitioner.TipoMatricula = agendable.MatriculaTipo == "1" || string.Equals("Nacional", agendable.MatriculaTipo, StringComparison.OrdinalIgnoreCase)
                    ? "N"
                    : "P";

                auxPractitioner.NumeroMatricula = agendable.MatriculaNro;
            }

            // The province letter is added only for "P" licences that have a ProvinciaID. That id
            // is parsed as an int, so a non-numeric value throws.
            if (string.Equals(auxPractitioner.TipoMatricula, "P") && agendable.ProvinciaID != null)
            {
                auxPractitioner.LetraProvincia = EnumProvincias.LetraProvincia[(EnumProvincias.Provincias)int.Parse(agendable.ProvinciaID)];
            }
            auxPractitioner.Telefono = agendable?.Celular;
            auxPractitioner.Email = agendable?.Email;
            auxPractitioner.Nombre = agendable.Names;
            auxPractitioner.Apellido = agendable.SurNames;
            auxPractitioner.CUIT = agendable.CUIT;

            dtoAPI.Practitioner = auxPractitioner;

            return dtoAPI;
        }

        /// <summary>
        /// Collects the acts related to the consultation through sede participation of type OT.
        /// When there are none, it falls back to the consultation act itself. The doctor and
        /// patient come from the first act's participations, and the affiliate number and diagnosis
        /// come from the XML of the most recently created act.
        /// </summary>
        private (Agendable agendable, Paciente paciente, Cobertura cobertura, Sede sede, string nroAfiliado, string diagnostico) GetOrderData(
            string consActID,
            int entRoleSede)
        {
            var actsRepository = new ActRepository(webfeelCtx);
            var acts = actsRepository.GetRelatedWithParticipation(consActID, (int)Roles.Consulta, (int)EntityTypes.Sede, (int)DBHelper.ActType.OT).ToList();

            if (!acts.Any())
            {
                acts = new List<Act> { actsRepository.Get(consActID) };
                // The fallback act's participations are loaded from a second Get so that the
                // Single lookups below have data to search.
                acts.First().Participation = actsRepository.Get(acts.First().ActID).Participation.ToList();
            }

            var rolesRepository = new WebfeelRepository(webfeelCtx);

            var AgendableEntId = rolesRepository.EntityRoles
                .GetEntityID<Usuario>(acts.First().Participation.Single(p => p.ParticipationType == (int)ParticipacionTipo.EmisorConsulta).EntRoleID);
            var agendable = rolesRepository
                .Agendables
                .Get(AgendableEntId, Roles.PrestadorIndividual, false);

            var doctorParsedXMLData = agendable.ParseConsolidatedXml;
            // The Tipo_Matricula text is split on ';', so "1;2" gives two entries. A missing
            // element gives null, and the loop then runs zero times.
            var tipoMatricula = doctorParsedXMLData.Root.Element("Tipo_Matricula")?.Value.Split(';');

            int totalMatriculas = 0;
            foreach (var mt in tipoMatricula ?? new string[0])
            {

                if (mt == "1" || mt == "Nacional")
                {
                    agendable.MatriculaNacionalNro = agendable.MatriculaNacionalNro;
                }
                else
                {
                    agendable.MatriculaProvincialNro = agendable.MatriculaProvincialNro;
                }
                totalMatriculas++;
            }

            // These XML values replace the agendable's properties; a missing element sets the
            // property to null.
            agendable.StampSignature = doctorParsedXMLData.Root.Element("StampSignature")?.Value;
            agendable.StampName = doctorParsedXMLData.Root.Element("StampName")?.Value;
            agendable.StampTitle = doctorParsedXMLData.Root.Element("StampTitle")?.Value;
            agendable.Names = doctorParsedXMLData.Root.Element("Names")?.Value;
            agendable.SurNames = doctorParsedXMLData.Root.Element("SurNames")?.Value;
            agendable.CUIT = doctorParsedXMLData.Root.Element("CUIT")?.Value;
            agendable.ProvinciaID = doctorParsedXMLData.Root.Element("ProvinciaID")?.Value;
            agendable.Email = doctorParsedXMLData.Root.Element("Email")?.Value;
            agendable.Celular = doctorParsedXMLData.Root.Element("Celular")?.Value;

            // OrderBy is stable, so when creation times tie, the act that comes later in the list
            // is treated as the latest.
            var latestAct = acts.OrderBy(a => a.CreationDT).Last();
            var actXmlData = latestAct.XMLData;

            // DatosPacienteReceta takes precedence over DatosPaciente; if neither is present,
            // nroAfiliado is null.
            var actDatosPacienteElement = actXmlData.Root.Element("DatosPacienteReceta") ?? actXmlData.Root.Element("DatosPaciente");
            var nroAfiliado = actDatosPacienteElement != null ? actDatosPacienteElement.Element("NroAfiliado")?.Value : null;

            var paciente = rolesRepository
                .Patients
                .GetConDatosPers(acts.First().Participation.Single(p => p.ParticipationType == (int)ParticipacionTipo.Paciente || p.ParticipationType == (int)ParticipacionTipo.PacienteFamiliar).EntRoleID);

            var cobertura = rolesRepository
                .EntityRoles
                .Get<Cobertura>(paciente.Coberturas[0].FinanciadorID.Value);

            var sede = rolesRepository.EntityRoles.Get<Sede>(
                    entRoleSede
                );

            // Read from the same latest act as the affiliate number; null when the element is
            // absent.
            var diagnostico = actXmlData?.Root?.Element("Diagnostico")?.Value;

            return (agendable, paciente, cobertura, sede, nroAfiliado, diagnostico);
        }

        /// <summary>
        /// Posts the configured Key and Secret as JSON to /Token and deserializes the reply into a
        /// TokenDTO. A non-success status throws HttpRequestException, which each caller's catch
        /// handles.
        /// </summary>
        public async Task<TokenDTO> GetTokenAsync()
        {
            using HttpClient client = new HttpClient();

            string requestBody = "{ \"Key\": \"" + ConfigurationManager.AppSettings["RecetaElectronicaAPIKey"] + "\", \"Secret\": \"" + ConfigurationManager.AppSettings["RecetaElectronicaAPISecret"] + "\"}";

            string URL = ConfigurationManager.AppSettings["RecetaElectronicaAPI"] + "/Token";

            var content = new StringContent(requestBody, Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await client.PostAsync(URL, content);
            response.EnsureSuccessStatusCode();

            var jsonLogData = await response.Content.ReadAsStringAsync();

            TokenDTO tokenDTOAPI = JsonConvert.DeserializeObject<TokenDTO>(jsonLogData);

            GetLogger().Debug("token obtenido");

            return tokenDTOAPI;
        }
        /// <summary>
        /// GetCurrentMethod here refers to GetLogger itself, so the logger is always named after
        /// this service class.
        /// </summary>
        private static ILog GetLogger()
        {
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
            return log;
        }

        /// <summary>
        /// Fills in the order's patient and agendable if they are not loaded, resolves the
        /// coverage, builds a dynamic JSON payload whose shape depends on the order subtype, and
        /// posts it with a token. On success it returns the deserialized RecetaPdf; on a failed
        /// status or any exception it returns the empty instance created at the start.
        /// </summary>
        public async Task<RecetaPdf> GeneratePdf(Order orden, string sedeId, string parentActId, int? entRoleIdCobertura = null, bool? codificarDatosPersonales = null)
        {
            var resultado = new RecetaPdf();

            try
            {
                if (orden.Paciente == null)
                    orden.Paciente = webfeelRepository.Patients.GetConDatosPers(orden.PacienteID);

                if (orden.Agendable == null)
                    orden.Agendable = webfeelRepository.Agendables.Get(orden.AgendableID, true);

                // An explicit entRoleIdCobertura wins; when it is null, the financier of the
                // patient's first coverage is used.
                var cobertura = entRoleIdCobertura == null ? webfeelRepository.Coberturas.Get(orden.Paciente.Coberturas.FirstOrDefault().FinanciadorID.Value) : webfeelRepository.Coberturas.Get(entRoleIdCobertura.Value);

                dynamic jsonPdfRequest = new ExpandoObject();
                dynamic paciente = new ExpandoObject();
                dynamic prestador = new ExpandoObject();
                dynamic sede = new ExpandoObject();
                var medicamentoReq = new List<object>();

                if (orden.Paciente != null)
                {
                    // PacienteExterno values override name and coverage fields when present, while
                    // DNI, gender and birth date always come from orden.Paciente.
                    paciente.Name = orden.PacienteExterno?.Name ?? orden.Paciente.Names;
                    paciente.SurNames = orden.PacienteExterno?.SurNames ?? orden.Paciente.SurNames;
                    paciente.DNI = orden.Paciente.Documentos.First().Value;
                    paciente.Genero = orden.Paciente.Sexo;
                    paciente.DOB = orden.Paciente.DOB.ToString("dd/MM/yyyy");
                    paciente.ObraSocial = orden.PacienteExterno?.ObraSocial ?? orden.Paciente.Coberturas.First().Financiador.Description;
                    paciente.Plan = orden.PacienteExterno?.Plan ?? orden.Paciente.Coberturas.FirstOrDefault()?.Plan.Description;
                    paciente.NroAfiliado = orden.PacienteExterno?.NroAfiliado ?? orden.Paciente.Coberturas.FirstOrDefault()?.NroAfiliado;
                }

                // sedeId must be numeric; a non-numeric value throws, and the method then returns
                // an empty result.
                Sede orderSede = webfeelRepository.Sedes.Get(int.Parse(sedeId));

                if (orden.Agendable != null)
                {
                    prestador.FullName = orden.Agendable.FullName;

                    prestador.StampName = orden.Agendable.StampName;
                    prestador.StampTitle = orden.Agendable.StampTitle;
                    prestador.StampSignature = orden.Agendable.StampSignature;

                    // A "CABA" sede picks the national number and any other sede the provincial
                    // one; if that number is null or empty, MatriculaNro is used instead.
                    prestador.MatriculaNro = orderSede.Domicilio.Localidad == "CABA" ? orden.Agendable.MatriculaNacionalNro : orden.Agendable.MatriculaProvincialNro;
                    if (string.IsNullOrEmpty(prestador.MatriculaNro))
                    {
                        prestador.MatriculaNro = orden.Agendable.MatriculaNro;
                    }

                    // "1", "Nacional" (any case) or "MN" map to "1", and anything else, including
                    // null, maps to "2". These are different codes from the "N"/"P" used by
                    // CargarPracticante.
                    bool isMatriculaNacional = string.Equals(orden.Agendable.MatriculaTipo, "1") ||
                                               string.Equals(orden.Agendable.MatriculaTipo,
                                                   "Nacional", StringComparison.OrdinalIgnoreCase) ||
                                               string.Equals(orden.Agendable.MatriculaTipo,
                                                   "MN");
                    prestador.MatriculaTipo = isMatriculaNacional ? "1" : "2";

                    prestador.Celular = orden.Agendable.Celular;
                    prestador.Email = orden.Agendable.Email;
                    prestador.CUIT = orden.Agendable.CUIT;
                    prestador.ProvinciaID = orden.Agendable.ProvinciaID;
                }

                sede.Nombre = orderSede.Description;
                sede.Domicilio = orderSede.Domicilio.Direccion;
                sede.Telefono = orderSede.Telefono;

                string URL = ConfigurationManager.AppSettings["RecetaElectronicaAPI"];
                // Only Receta and Indicacion are handled. Receta adds TieneDuplicado, while
                // Indicacion adds Indications to each medication. Any other order type throws
                // NotSupportedException, which is caught below.
                switch (orden)
                {
                    case Receta receta:
                        foreach (MedicationIndication medicamentoReceta in receta.Medicamentos)
                        {
                            dynamic med = new ExpandoObject();
                            med.Quantity = medicamentoReceta.Quantity.ToString();
                            med.TradeName = medicamentoReceta.TradeName;
                            med.GenericName = medicamentoReceta.GenericName;
                            med.ProlongedTreatment = medicamentoReceta.ProlongedTreatment;
                            medicamentoReq.Add(med);
                        }

                        jsonPdfRequest.TieneDuplicado = receta.TieneDuplicado;
                        URL = URL + "/Prescription/GenerarRecetaPDF";
                        break;

                    case Indicacion indicacion:
                        foreach (MedicationIndication medicamentoReceta in indicacion.Medicamentos)
                        {
                            dynamic med = new ExpandoObject();
                            med.Quantity = medicamentoReceta.Quantity.ToString();
                            med.TradeName = medicamentoReceta.TradeName;
                            med.GenericName = medicamentoReceta.GenericName;
                            med.ProlongedTreatment = medicamentoReceta.ProlongedTreatment;
                            med.Indications = medicamentoReceta.Indications;
                            medicamentoReq.Add(med);
                        }
                        URL = URL + "/Prescription/GenerarIndicacionPDF";
                        break;
                    default:
                        throw new NotSupportedException();
                }


                // The ActId member is only created when a parent id is given, so otherwise it does
                // not appear in the JSON at all.
                if (!String.IsNullOrEmpty(parentActId))
                    jsonPdfRequest.ActId = parentActId;
                jsonPdfRequest.SedeId = sedeId;
                jsonPdfRequest.CoberturaId = cobertura.EntityID;

                jsonPdfRequest.Sede = sede;
                jsonPdfRequest.Paciente = paciente;
                jsonPdfRequest.Prestador = prestador;
                jsonPdfRequest.Medicamentos = medicamentoReq;
                jsonPdfRequest.Observacion = orden.Observacion;
                // Nullable, so it is serialized as null when the caller does not pass it.
                jsonPdfRequest.CodificarDatosPersonales = codificarDatosPersonales;

                // Newtonsoft serializes an ExpandoObject as an object holding only the members
                // that were assigned.
                string json = JsonConvert.SerializeObject(jsonPdfRequest, Newtonsoft.Json.Formatting.Indented);

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                using HttpClient client = new HttpClient();

                TokenDTO token = await GetTokenAsync();

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);

                GetLogger().Debug("RecetaElectronicaGenerarPDFService url => " + URL);
                GetLogger().Debug("RecetaElectronicaGenerarPDFService request => " + json);

                using HttpResponseMessage response = await client.PostAsync(URL, content);

                if (response.IsSuccessStatusCode)
                {
                    var jsonResult = await response.Content.ReadAsStringAsync();

                    resultado = JsonConvert.DeserializeObject<RecetaPdf>(jsonResult);

                    return resultado;
                }

                // The status code and body are logged, and the returned RecetaPdf is the empty
                // instance created at the start.
                GetLogger().Error("RecetaElectronicaGenerarPDFService response => " + (int)response.StatusCode + " " + await response.Content.ReadAsStringAsync());
                return resultado;
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error(ex);

                return resultado;
            }
        }

        /// <summary>
        /// Resolves the sede and the order data through OrderServices, builds the email payload,
        /// and posts it with a token to /Prescription/SendPrescriptionToPatient. The result is OK
        /// only on a success status; an exception's message becomes the error content.
        /// </summary>
        public async Task<Resultado> SendMailAsync(string actID, IEnumerable<string> fileNames, string email, int sedeERId, IEnumerable<MedicationIndication> medicamentos)
        {
            var resultado = new Resultado();
            try
            {
                var orderAct = webfeelRepository.Acts.Get(actID);

                var orderSede = webfeelRepository.Sedes.Get(sedeERId);

                // Uses the third, fourth and sixth tuple items. The value named nroObraSocial is
                // sent as ObraSocial, and codOOSS is sent as NroObraSocial.
                var (agendable, paciente, emailCobertura, nroObraSocial, _, codOOSS, _) = orderServices.GetOrderData(actID, orderSede.Domicilio.Localidad);

                // An explicit email wins over the one returned by the order data.
                var emailDestination = email ?? emailCobertura;

                // When this setting is non-empty, it replaces any destination chosen above.
                string emailDestinationForzado = ConfigurationManager.AppSettings["RecetaElectronicaAPIDestinationEmailForzado"];
                if (!string.IsNullOrEmpty(emailDestinationForzado))
                {
                    emailDestination = emailDestinationForzado;
                }

                dynamic jsonPdfRequest = new ExpandoObject();

                jsonPdfRequest.PacienteFullName = paciente.FullName;
                jsonPdfRequest.PacienteEmail = emailDestination;
                jsonPdfRequest.StampSignature = agendable.StampSignature;
                jsonPdfRequest.SedeId = orderSede.EntityID;
                jsonPdfRequest.fileNames = fileNames;
                jsonPdfRequest.ObraSocial = nroObraSocial;
                jsonPdfRequest.NroObraSocial = codOOSS;
                jsonPdfRequest.Edad = paciente.Edad.ToString();
                // The patient must have at least one document, or indexing throws.
                jsonPdfRequest.DNI = paciente.Documentos[0].Value;

                jsonPdfRequest.MedicoNombre = agendable.FullName;
                // For a "CABA" sede this gives "Nacional " followed by the national number;
                // otherwise "Provincial " followed by the provincial number.
                jsonPdfRequest.MedicoMatricula = orderSede.Domicilio.Localidad == "CABA"
                                                    ? "Nacional " + agendable.MatriculaNacionalNro
                                                    : "Provincial " + agendable.MatriculaProvincialNro;

                // The doctor's phone is always sent as an empty string.
                jsonPdfRequest.MedicoTelefono = "";

                var jsonMedicamentos = new List<dynamic>();
                // Each medication becomes a Nombre from TradeName and a Presentacion from Quantity
                // as text.
                foreach (MedicationIndication medicamento in medicamentos)
                {
                    dynamic jsonMedicamento = new ExpandoObject();
                    jsonMedicamento.Nombre = medicamento.TradeName;
                    jsonMedicamento.Presentacion = medicamento.Quantity.ToString();
                    jsonMedicamentos.Add(jsonMedicamento);
                }
                jsonPdfRequest.Medicamentos = jsonMedicamentos;


                string json = JsonConvert.SerializeObject(jsonPdfRequest, Newtonsoft.Json.Formatting.Indented);

                string URL = ConfigurationManager.AppSettings["RecetaElectronicaAPI"] + "/Prescription/SendPrescriptionToPatient";

                var content = new StringContent(json, Encoding.UTF8, "application/json");

                using HttpClient client = new HttpClient();

                TokenDTO token = await GetTokenAsync();

                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.Token);

                GetLogger().Debug("RecetaElectronicSendMailService url => " + URL);
                GetLogger().Debug("RecetaElectronicaSendMailService request => " + json);

                using HttpResponseMessage response = await client.PostAsync(URL, content);

                // Only the status code decides the result; the response body is not read.
                if (response.IsSuccessStatusCode) { resultado.setOK(); } else { resultado.setError("Error al enviar el email."); }

                return resultado;
            }

            catch (Exception ex)
            {
                // The exception's message is passed to the caller as the error content.
                resultado.setError(ex.Message);
                return resultado;
            }
        }
    }
}
