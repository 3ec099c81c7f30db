/*
 * Serves HTTP endpoints that pass eligibility checks, authorizations and cancellations to
 * AuthorizationServices, look up providers and query request history. For an appointment (idCita),
 * it also stores an XML summary of each authorization through DWCitasIO.Update. Authorize writes a
 * Cita document with one Autorizacion element, AuthorizeMulti adds a Prestaciones list with one
 * Prestacion per practice, and ManualAuthorization writes only that list, with the control code as
 * an attribute on Cita. CheckAuthorization and CheckAuthorizationMulti read those stored documents
 * back with XPath, so the element names and nesting on the writing side must match the paths on
 * the reading side. The authorization services and the appointment store are built in the
 * constructor from Startup.webApiSettings.
 */
using Zenmevo.Webfeel.Application;
using Zenmevo.NoPos.Application.Services;
using Zenmevo.NoPos.Models.Operation;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Application.Services.HLServer;
using Zenmevo.Webfeel.Models;
using Zenmevo.PrestadoresAPI.Services;

namespace Zenmevo.PrestadoresAPI.Controllers.Claims
{
    public class AuthorizationController : WAController
    {
        /// <summary>
        /// Connection factory built from NoPosConnectionstring. AuthorizationServices receives it
        /// alongside the dbConnectionFactory inherited from WAController.
        /// </summary>
        protected internal readonly IDbConnectionFactory authorizationdbConnectionFactory;
        private readonly HLServerAuthorizationBridge hlserverAuthorizationBridge;
        private readonly AuthorizationServices authServices;
        /// <summary>
        /// Appointment store: Update saves the XML summaries built below, and Get returns the
        /// appointment whose XMLData the Check methods parse.
        /// </summary>
        private readonly Webfeel.IO.Turnos.DWCitasIO dWCitasIO;
        public AuthorizationController() : base()
        {
            // Web API creates a controller per request, so these objects are rebuilt and the
            // settings re-read from Startup.webApiSettings on every call.
            authorizationdbConnectionFactory = new SqlConnectionFactory(Startup.webApiSettings.NoPosConnectionstring);
            hlserverAuthorizationBridge = new HLServerAuthorizationBridge(Startup.webApiSettings.HLServerConfig.RemoteAddress, Startup.webApiSettings.HLServerConfig.EntityID);
            authServices = new AuthorizationServices(hlserverAuthorizationBridge, authorizationdbConnectionFactory, dbConnectionFactory);
            // Uses the inherited dbContext's connection, so appointment reads and writes share it
            // with PrestadorServices, UserServices and WebfeelRepository, which are also given
            // dbContext.
            dWCitasIO = new Webfeel.IO.Turnos.DWCitasIO(dbContext.Connection, null);
        }

        /// <summary>
        /// Authorizes through AuthorizationServices, stores a Cita/Autorizacion summary of the
        /// result on appointment idCita, and returns the service response unchanged.
        /// CheckAuthorization reads this stored summary back.
        /// </summary>
        [HttpPost]
        public async Task<AuthorizationResponse> Authorize(AuthorizationRequest request, [FromUri] int idCita)
        {
            if (request == null)
            {
                // A missing body binds as null and fails here, before any service call.
                throw new ArgumentNullException("request");
            }
            

            // DateTime.MinValue is default(DateTime), meaning the caller left the start time
            // unset, so it is filled with the server's local time.
            if (request.RequestStartTime == DateTime.MinValue)
            {
                request.RequestStartTime = DateTime.Now;
            }

            // Environment flag taken from the Ambiente app setting; when the key is absent, the
            // request is tagged "T".
            request.TestOProdu = ConfigurationSettings.AppSettings["Ambiente"] ?? "T";

            AuthorizationResponse response = await this.authServices.Authorize(request).ConfigureAwait(false);


            // LINQ to XML turns each value into element text: bools become "true"/"false" and
            // DateTime uses round-trip ISO 8601 form. A null value gives an empty element, e.g. a
            // null Message yields <Message />. CheckAuthorization parses these same names back, so
            // renaming an element here loses that field on read.
            XElement autorizationElement = new XElement("Autorizacion");
            autorizationElement.Add(new XElement("Timestamp", response.ResponseDateTime));
            autorizationElement.Add(new XElement("ResponseID", response.ResponseID));
            autorizationElement.Add(new XElement("RequestID", response.RequestID));
            autorizationElement.Add(new XElement("ElegibilityStatus", response.ElegibilityStatus));
            autorizationElement.Add(new XElement("IsAuthorized", response.IsAuthorized));
            autorizationElement.Add(new XElement("AuthorizedQuantity", response.AuthorizedQuantity));
            autorizationElement.Add(new XElement("CondIVA", response.CondIVA));
            autorizationElement.Add(new XElement("Success", response.Success));
            autorizationElement.Add(new XElement("AuthorizationControlCode", response.AuthorizationControlCode));
            autorizationElement.Add(new XElement("Observations", response.Observations));
            autorizationElement.Add(new XElement("Message", response.Message));


            XElement citaelement = new XElement("Cita");
            citaelement.Add(autorizationElement);

            XDocument xdocument = new XDocument(citaelement);
            // Update receives the appointment id, null, the overall control code and the document.
            // It runs after the service call has completed, so if Update throws, the caller gets
            // the exception instead of the response.
            dWCitasIO.Update(idCita, null, response.AuthorizationControlCode, xdocument);
            return response;
        }
        /// <summary>
        /// Authorizes once and lets ParsePracticesToModel turn the response and request into one
        /// CitaPrestacion per practice. It then stores a Cita document holding an overall
        /// Autorizacion plus a Prestaciones list. Each practice's Autorizacion content depends on
        /// its AuthorizationStatus, and CheckAuthorizationMulti rebuilds the practices from that
        /// list.
        /// </summary>
        [HttpPost]
        public async Task<AuthorizationResponse> AuthorizeMulti(AuthorizationRequest request, [FromUri] int idCita)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (request.RequestStartTime == DateTime.MinValue)
            {
                request.RequestStartTime = DateTime.Now;
            }

            request.TestOProdu = ConfigurationSettings.AppSettings["Ambiente"] ?? "T";

            AuthorizationResponse response = await this.authServices.Authorize(request).ConfigureAwait(false);

            // The loop below works only from this list, reading overall fields from response and
            // per-practice fields from each CitaPrestacion.
            List<CitaPrestacion> practices = authServices.ParsePracticesToModel(response, request);
            XElement xelementPrestaciones = new XElement("Prestaciones");
            foreach (CitaPrestacion practice in practices)
            {
                XElement xelementPrestacion = new XElement("Prestacion");
                XElement practiceResponse = new XElement("Autorizacion");
                // Status is upper-cased with the invariant culture, so "forzada" and "Forzada"
                // both match. A null status makes every comparison false and falls to the last
                // branch. Forced, cancelled and manual practices are stored with IsAuthorized and
                // Success hard-coded true and their own Cantidad as quantity, whatever
                // response.IsAuthorized says.
                if(practice.AuthorizationStatus?.ToUpperInvariant() == "FORZADA" || practice.AuthorizationStatus?.ToUpperInvariant() == "CANCELADA" || practice.AuthorizationStatus?.ToUpperInvariant() == "MANUAL")
                {
                    if(practice.AuthorizationStatus?.ToUpperInvariant() == "CANCELADA")
                    {
                        // Cancelled practice: ResponseCode "C", the Cancelada flag and the
                        // cancellation reason, with no AuthorizationControlCode element.
                        practiceResponse.Add(
                        new XElement("Timestamp", response.ResponseDateTime),
                        new XElement("IsAuthorized", true),
                        new XElement("AuthorizedQuantity", practice.Cantidad),
                        new XElement("Quantity", practice.Cantidad),
                        new XElement("CondIVA", response.CondIVA),
                        new XElement("Success", true),
                        new XElement("Message", "Autorizacion de prestación Cancelada"),
                        new XElement("Cancelada", true),
                        new XElement("ResponseCode", "C"),
                        new XElement("MotivoCancelacion", practice.MotivoCancelacion)
                        );
                    }
                    else if (practice.AuthorizationStatus?.ToUpperInvariant() == "MANUAL")
                    {
                        // Manual practice: ResponseCode "B" and the AuthManual flag, with the
                        // practice's own authorization code, voucher number and copay.
                        // CheckAuthorizationMulti tests the "B" prefix first, so this reads back
                        // as "OK".
                        practiceResponse.Add(
                        new XElement("Timestamp", response.ResponseDateTime),
                        new XElement("IsAuthorized", true),
                        new XElement("AuthorizedQuantity", practice.Cantidad),
                        new XElement("Quantity", practice.Cantidad),
                        new XElement("CondIVA", response.CondIVA),
                        new XElement("Success", true),
                        new XElement("Message", "Autorizada manualmente"),
                        new XElement("ResponseCode", "B"),
                        new XElement("AuthorizationControlCode", practice.AuthorizationCode),
                        new XElement("AuthManual", true),
                        new XElement("NumeroBono", practice.NroBono),
                        new XElement("Copago", practice.Copago == null ? null : practice.Copago.ToString())
                        );
                    }
                    else
                    {
                        // Forced practice: ResponseCode "F" plus Forzada and the forcing reason.
                        // On read, "F" matches neither "B" nor "M", so the Forzada flag decides
                        // the status. Copago is written through ToString, so its text follows the
                        // current culture. A null copay leaves an empty element, which
                        // decimal.TryParse rejects on read.
                        practiceResponse.Add(
                        new XElement("Timestamp", response.ResponseDateTime),
                        new XElement("IsAuthorized", true),
                        new XElement("AuthorizedQuantity", practice.Cantidad),
                        new XElement("Quantity", practice.Cantidad),
                        new XElement("CondIVA", response.CondIVA),
                        new XElement("Success", true),
                        new XElement("Message", "Autorizacion Forzada"),
                        new XElement("Forzada", true),
                        new XElement("AuthorizationControlCode", practice.AuthorizationCode),
                        new XElement("ResponseCode", "F"),
                        new XElement("MotivoForzado", practice.MotivoDeForzado),
                        new XElement("NumeroBono", practice.NroBono),
                        new XElement("Copago", practice.Copago == null ? null : practice.Copago.ToString())
                        );
                    }
                }
                else
                {
                    // Any other status: overall fields come from response, while ResponseCode and
                    // Message prefer the practice's own values and fall back to the overall ones
                    // when those are null or empty. Example: a practice code of "" and a response
                    // code of "B00" store "B00". NumeroBono and Copago are written as empty
                    // elements.
                    practiceResponse.Add(
                    new XElement("Timestamp", response.ResponseDateTime),
                    new XElement("ResponseID", response.ResponseID),
                    new XElement("RequestID", response.RequestID),
                    new XElement("SetID", practice.SetID),
                    new XElement("ElegibilityStatus", response.ElegibilityStatus),
                    new XElement("IsAuthorized", response.IsAuthorized),
                    new XElement("AuthorizedQuantity", practice.AuthorizationResponse.AuthorizedQuantity),
                    new XElement("Quantity", practice.Cantidad),
                    new XElement("CondIVA", response.CondIVA),
                    new XElement("Success", response.Success),
                    new XElement("AuthorizationControlCode", response.AuthorizationControlCode),
                    new XElement("IdControlFinanciador", practice.IdControlFinanciador),
                    new XElement("Observations", response.Observations),
                    new XElement("ResponseCode", string.IsNullOrEmpty(practice.AuthorizationResponse.ResponseCode) ? response.ResponseCode : practice.AuthorizationResponse.ResponseCode),
                    new XElement("Message", string.IsNullOrEmpty(practice.AuthorizationResponse.ResponseMessage) ? response.Message : practice.AuthorizationResponse.ResponseMessage),
                    new XElement("NumeroBono", null),
                    new XElement("Copago", null)
                    );
                }
                // Code, Description and EntityID sit directly under Prestacion, next to the
                // Autorizacion child, which is where CheckAuthorizationMulti looks for them.
                xelementPrestacion.Add(
                    new XElement("Code", practice.Prestacion.Code),
                    new XElement("Description", practice.Prestacion.Description),
                    new XElement("EntityID", practice.Prestacion.EntityID),
                    practiceResponse
                    );
                xelementPrestaciones.Add(xelementPrestacion);
            }



            // Overall summary at the same Cita/Autorizacion path Authorize uses, but it adds
            // ResponseCode and has no AuthorizedQuantity. CheckAuthorization therefore leaves
            // AuthorizedQuantity at its default for documents written here.
            XElement autorizationElement = new XElement("Autorizacion");
            autorizationElement.Add(
                new XElement("Timestamp", response.ResponseDateTime),
                new XElement("ResponseID", response.ResponseID),
                new XElement("RequestID", response.RequestID),
                new XElement("ElegibilityStatus", response.ElegibilityStatus),
                new XElement("IsAuthorized", response.IsAuthorized),
                new XElement("CondIVA", response.CondIVA),
                new XElement("Success", response.Success),
                new XElement("AuthorizationControlCode", response.AuthorizationControlCode),
                new XElement("Observations", response.Observations),
                new XElement("ResponseCode", response.ResponseCode),
                new XElement("Message", response.Message));

            XElement citaelement = new XElement("Cita");
            citaelement.Add(autorizationElement);
            citaelement.Add(xelementPrestaciones);

            XDocument xdocument = new XDocument(citaelement);
            // Same Update call as in Authorize: the overall control code is passed alongside the
            // document.
            dWCitasIO.Update(idCita, null, response.AuthorizationControlCode, xdocument);
            
            
            
            // Cleared only after the document is stored, so the returned object carries no
            // XMLResponse while the stored summary is unaffected.
            response.XMLResponse = null;
            return response;
        }

        /// <summary>
        /// Prepares the request the same way Authorize does (start time and environment flag) and
        /// returns the service result directly. Nothing is stored on an appointment.
        /// </summary>
        [HttpPost]
        public async Task<ElegibilityResponse> CheckElegibility(ElegibilityRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (request.RequestStartTime == DateTime.MinValue)
            {
                request.RequestStartTime = DateTime.Now;
            }
            request.TestOProdu = ConfigurationSettings.AppSettings["Ambiente"] ?? "T";
            return await this.authServices.CheckElegibility(request).ConfigureAwait(false);
        }
        /// <summary>
        /// Synchronous pass-through: the result depends only on the three ids and
        /// AuthorizationServices.
        /// </summary>
        [HttpGet]
        public bool CheckConnectivity(int coberturaID, int prestadorID, int sedeID)
        {
            return authServices.CheckConnectivity(coberturaID: coberturaID, prestadorID: prestadorID, sedeID: sedeID);
        }
        /// <summary>
        /// Builds PrestadorServices on the inherited dbContext for each call and passes the
        /// UseCollate setting. empresaID and sedeID default to null when they are omitted.
        /// </summary>
        [HttpGet]
        public Zenmevo.Webfeel.Models.Prestador GetPrestadorCita(int coberturaID, int planID, int agendableID, int? empresaID = null, int? sedeID = null)
        {
            Webfeel.Application.Services.PrestadorServices prestadorServices = new Webfeel.Application.Services.PrestadorServices(dbContext);
            return prestadorServices.GetPrestadorCita(coberturaID, planID, agendableID, empresaID, sedeID, Startup.webApiSettings.UseCollate);
        }
        /// <summary>
        /// Records a manual outcome through the synchronous ManualAuthorize and stores a Cita
        /// document holding only the Prestaciones list. The control code goes in an attribute on
        /// Cita instead of an Autorizacion child. Unlike Authorize and AuthorizeMulti, this method
        /// does not set TestOProdu.
        /// </summary>
        public AuthorizationResponse ManualAuthorization(AuthorizationRequest request, [FromUri] int idCita)
        {
            if (request == null)
            {
                throw new ArgumentNullException("request");
            }

            if (request.RequestStartTime == DateTime.MinValue)
            {
                request.RequestStartTime = DateTime.Now;
            }

            AuthorizationResponse response = this.authServices.ManualAuthorize(request);
            XElement xelementPrestaciones = new XElement("Prestaciones");
            // foreach over a null AuthorizationPracticesResponse throws, while an empty list
            // stores an empty Prestaciones element.
            foreach (var practice in response.AuthorizationPracticesResponse)
            {
                XElement xelementPrestacion = new XElement("Prestacion");
                XElement practiceResponse = new XElement("Autorizacion");
                // Exact, case-sensitive code match: "F" is forced, "C" is cancelled, and every
                // other code takes the last branch. Quantity repeats AuthorizedQuantity in each
                // branch.
                if (practice.ResponseCode == "F") { 
                    practiceResponse.Add(
                    new XElement("Timestamp", response.ResponseDateTime),
                    new XElement("IsAuthorized", true),
                    new XElement("AuthorizedQuantity", practice.AuthorizedQuantity),
                    new XElement("Quantity", practice.AuthorizedQuantity),
                    new XElement("CondIVA", response.CondIVA),
                    new XElement("Success", true),
                    new XElement("Message", practice.ResponseMessage),
                    new XElement("Forzada", true),
                    new XElement("AuthorizationControlCode", practice.AuthorizationCode),
                    new XElement("ResponseCode", practice.ResponseCode),
                    new XElement("MotivoForzado", practice.DescripcionForzado),
                    new XElement("NumeroBono", practice.NroBono),
                    new XElement("Copago", practice.Copago)
                    );
                }
                else if (practice.ResponseCode == "C")
                {
                    practiceResponse.Add(
                    new XElement("Timestamp", response.ResponseDateTime),
                    new XElement("IsAuthorized", true),
                    new XElement("AuthorizedQuantity", practice.AuthorizedQuantity),
                    new XElement("Quantity", practice.AuthorizedQuantity),
                    new XElement("CondIVA", response.CondIVA),
                    new XElement("Success", true),
                    new XElement("Message", practice.ResponseMessage),
                    new XElement("Cancelada", true),
                    new XElement("AuthorizationControlCode", practice.AuthorizationCode),
                    new XElement("ResponseCode", practice.ResponseCode)
                    );
                }
                else
                {
                    // IsAuthorized is false only for code "M": "B" stores true and "M" stores
                    // false. On read, CheckAuthorizationMulti maps a code starting with "M" to
                    // "Rechazada" and one starting with "B" to "OK" before it looks at AuthManual.
                    practiceResponse.Add(
                    new XElement("Timestamp", response.ResponseDateTime),
                    new XElement("IsAuthorized", practice.ResponseCode != "M"),
                    new XElement("AuthorizedQuantity", practice.AuthorizedQuantity),
                    new XElement("Quantity", practice.AuthorizedQuantity),
                    new XElement("CondIVA", response.CondIVA),
                    new XElement("Success", true),
                    new XElement("ResponseCode", practice.ResponseCode),
                    new XElement("Message", practice.ResponseMessage),
                    new XElement("AuthorizationControlCode", practice.AuthorizationCode),
                    new XElement("AuthManual", true),
                    new XElement("NumeroBono", practice.NroBono),
                    new XElement("Copago", practice.Copago)
                    );
                }
                

                xelementPrestacion.Add(
                    new XElement("Code", practice.Prestacion.Code),
                    new XElement("Description", practice.Prestacion.Description),
                    new XElement("EntityID", practice.Prestacion.EntityID),
                    practiceResponse
                    );
                xelementPrestaciones.Add(xelementPrestacion);
            }

            // XAttribute rejects a null value with ArgumentNullException, so a response without a
            // control code fails here, before anything is stored.
            XElement citaelement = new XElement("Cita", new XAttribute("AuthorizationControlCode", response.AuthorizationControlCode));
            citaelement.Add(xelementPrestaciones);
            
            XDocument xdocument = new XDocument(citaelement);
            // Passes null where Authorize passes the control code; here the code travels only
            // inside the document attribute.
            dWCitasIO.Update(idCita, null, null, xdocument);
            

            response.XMLResponse = null;
            return response;
        }
        /// <summary>
        /// Fills a missing start time and forwards the request to the service. No appointment
        /// document is touched, and TestOProdu is not set.
        /// </summary>
        [HttpPost]
        public async Task<CancellationResponse> CancelAuthorization(CancellationRequest cancellationRequest)
        {
            if (cancellationRequest == null)
            {
                throw new ArgumentNullException("cancellationRequest");
            }

            if (cancellationRequest.RequestStartTime == DateTime.MinValue)
            {
                cancellationRequest.RequestStartTime = DateTime.Now;
            }

            return await this.authServices.CancelAuthorization(cancellationRequest).ConfigureAwait(false);
        }
        /// <summary>
        /// When UserID is set, UserServices adjusts the criteria for that user before the query
        /// runs; otherwise the caller's criteria are used unchanged.
        /// </summary>
        [HttpPost]
        public async Task<IEnumerable<RequestView>> Query(QueryCriteria criteria)
        {
            if (criteria == null)
            {
                throw new ArgumentNullException("criteria");
            }

            QueryCriteria criteriaToUse;
            if (criteria.UserID != null)
            {
                UserServices userServices = new UserServices(dbContext);
                criteriaToUse = await userServices.AdjustQueryCriteriaByUser(criteria).ConfigureAwait(false);
            }
            else
            {
                criteriaToUse = criteria;
            }

            // Uses the connection factory from AppConfig.Instance, not the controller's
            // authorizationdbConnectionFactory field.
            AuthorizationQueries authorizationQueries = new AuthorizationQueries(AppConfig.Instance.AuthorizationdbConnectionFactory);
            var response = await authorizationQueries.Query(criteriaToUse).ConfigureAwait(false);

            // ToList copies the results into a list here, so any deferred enumeration runs before
            // the method returns.
            return response.ToList();
        }
        /// <summary>
        /// Rebuilds a partial AuthorizationResponse from the Cita/Autorizacion element stored by
        /// Authorize or AuthorizeMulti. Returns null when the appointment is not found or has no
        /// XMLData, and malformed XML makes XDocument.Parse throw.
        /// </summary>
        [HttpGet]
        public async Task<AuthorizationResponse> CheckAuthorization(int idCita)
        {
            var cita = await dWCitasIO.Get(idCita);
            if (cita?.XMLData != null)
            {
                AuthorizationResponse authorizationResponse = new AuthorizationResponse();
                
                XDocument xmlResponse = XDocument.Parse(cita.XMLData);

                // Each field is set only when its element exists and parses. A missing element
                // gives null, TryParse fails, and the field keeps its default; for example, an
                // empty <IsAuthorized /> leaves IsAuthorized false. Documents from
                // ManualAuthorization have no Cita/Autorizacion, so every parsed field stays at
                // its default.
                if (DateTime.TryParse(xmlResponse.XPathSelectElement("Cita/Autorizacion/Timestamp")?.Value, out DateTime ResponseDateTime)) {
                    authorizationResponse.ResponseDateTime = ResponseDateTime;
                }
                if (int.TryParse(xmlResponse.XPathSelectElement("Cita/Autorizacion/ResponseID")?.Value, out int ResponseID)) {
                    authorizationResponse.ResponseID = ResponseID;
                }
                if (bool.TryParse(xmlResponse.XPathSelectElement("Cita/Autorizacion/ElegibilityStatus")?.Value, out bool ElegibilityStatus))
                {
                    authorizationResponse.ElegibilityStatus = ElegibilityStatus;
                }
                if (bool.TryParse(xmlResponse.XPathSelectElement("Cita/Autorizacion/IsAuthorized")?.Value, out bool IsAuthorized))
                {
                    authorizationResponse.IsAuthorized = IsAuthorized;
                }
                if (decimal.TryParse(xmlResponse.XPathSelectElement("Cita/Autorizacion/AuthorizedQuantity")?.Value, out decimal AuthorizedQuantity))
                {
                    authorizationResponse.AuthorizedQuantity = AuthorizedQuantity;
                }
                // String fields are copied as they are: a missing element yields null and an empty
                // one yields an empty string.
                authorizationResponse.CondIVA = xmlResponse.XPathSelectElement("Cita/Autorizacion/CondIVA")?.Value;
                authorizationResponse.AuthorizationControlCode = xmlResponse.XPathSelectElement("Cita/Autorizacion/AuthorizationControlCode")?.Value;
                return authorizationResponse;
            }
            return null;
        }
        /// <summary>
        /// Rebuilds one CitaPrestacion per stored Prestacion element. Practice data comes from the
        /// XML; transaction id, affiliate number, plan, coverage and provider come from the
        /// appointment record. Returns null when there is no appointment or no XMLData, and an
        /// empty list when the document has no Prestacion elements.
        /// </summary>
        [HttpGet]
        public async Task<List<CitaPrestacion>> CheckAuthorizationMulti(int idCita)
        {
            var wfRepo = new Webfeel.Application.Repositories.WebfeelRepository(dbContext);
            var cita = await dWCitasIO.Get(idCita);
            if (cita?.XMLData != null)
            {
                List<CitaPrestacion> citaPrestaciones = new List<CitaPrestacion>();
                XDocument xmlResponse = XDocument.Parse(cita.XMLData);
                var practices =  xmlResponse.XPathSelectElements("Cita/Prestaciones/Prestacion").ToList();
                
                foreach(var practice in practices)
                {
                    CitaPrestacion itemPractice = new CitaPrestacion();
                    itemPractice.ID = cita.idTransaccion;
                    itemPractice.NroAfiliado = cita.NroAfiliado;
                    
                    // The writers above emit Code, EntityID and Description together, so once Code
                    // parses, the other two are read without null checks.
                    if (int.TryParse(practice.XPathSelectElement("Code")?.Value,out int prestacionCode))
                    {
                        itemPractice.Prestacion.Code = prestacionCode;
                        itemPractice.Prestacion.EntityID = practice.XPathSelectElement("EntityID").Value;
                        itemPractice.Prestacion.Description = practice.XPathSelectElement("Description").Value;
                    }
                    if(int.TryParse(practice.XPathSelectElement("Quantity")?.Value, out int quantity))
                    {
                        itemPractice.Cantidad = quantity;
                    }
                    // ResponseID, SetID and RequestID are written only by AuthorizeMulti's last
                    // branch, so for forced, cancelled and manual practices they stay at their
                    // defaults.
                    if(int.TryParse(practice.XPathSelectElement("Autorizacion/ResponseID")?.Value, out int responseID))
                    {
                        itemPractice.AuthorizationResponseID = responseID;
                        itemPractice.AuthorizationResponse.ID = responseID;
                    }
                    if(int.TryParse(practice.XPathSelectElement("Autorizacion/SetID")?.Value, out int setID))
                    {
                        itemPractice.SetID = setID;
                    }
                    if(int.TryParse(practice.XPathSelectElement("Autorizacion/RequestID")?.Value, out int requestID))
                    {
                        itemPractice.AuthorizationRequestID = requestID;
                        itemPractice.AuthorizationResponse.RequestID = requestID;
                    }
                    if(DateTime.TryParse(practice.XPathSelectElement("Autorizacion/Timestamp")?.Value, out DateTime dateTime))
                    {
                        itemPractice.AuthorizationRequestDateTime = dateTime;
                    }
                    if (bool.TryParse(practice.XPathSelectElement("Autorizacion/ElegibilityStatus")?.Value, out bool elegibilityStatus))
                    {
                        itemPractice.AuthorizationResponse.ElegibilityStatus = elegibilityStatus;
                    }
                    if(bool.TryParse(practice.XPathSelectElement("Autorizacion/Success")?.Value, out bool success))
                    {
                        itemPractice.AuthorizationResponse.Success = success;
                    }
                    if(bool.TryParse(practice.XPathSelectElement("Autorizacion/IsAuthorized")?.Value, out bool Isauthorized))
                    {
                        itemPractice.AuthorizationResponse.IsAuthorized = Isauthorized;
                    }
                    if (int.TryParse(practice.XPathSelectElement("Autorizacion/AuthorizedQuantity")?.Value, out int authorizedQuantity))
                    {
                        itemPractice.AuthorizationResponse.AuthorizedQuantity = authorizedQuantity;
                    }
                    if(int.TryParse(practice.XPathSelectElement("Autorizacion/NumeroBono")?.Value,out int nroBono))
                    {
                        itemPractice.AuthorizationResponse.NumeroBono = nroBono;
                    }
                    if(decimal.TryParse(practice.XPathSelectElement("Autorizacion/Copago")?.Value, out decimal copago))
                    {
                        itemPractice.AuthorizationResponse.Copago = copago;
                    }
                    itemPractice.IdControlFinanciador = practice.XPathSelectElement("Autorizacion/IdControlFinanciador")?.Value;
                    itemPractice.AuthorizationResponse.CondIVA = practice.XPathSelectElement("Autorizacion/CondIVA")?.Value;
                    itemPractice.AuthorizationResponse.AuthorizationControlCode = practice.XPathSelectElement("Autorizacion/AuthorizationControlCode")?.Value;
                    itemPractice.AuthorizationResponse.ResponseMessage = practice.XPathSelectElement("Autorizacion/Message")?.Value;
                    itemPractice.AuthorizationResponse.ResponseCode = practice.XPathSelectElement("Autorizacion/ResponseCode")?.Value;
                    itemPractice.AuthorizationResponse.Observations = practice.XPathSelectElement("Autorizacion/Observations")?.Value;
                    itemPractice.MotivoCancelacion = practice.XPathSelectElement("Autorizacion/MotivoCancelacion")?.Value;
                    itemPractice.MotivoDeForzado = practice.XPathSelectElement("Autorizacion/MotivoForzado")?.Value;
                    
                    // Status follows a priority order: a ResponseCode starting with "B" gives
                    // "OK", one starting with "M" gives "Rechazada", and then the Forzada,
                    // Cancelada and AuthManual flags are checked in that order. A flag only has to
                    // parse as a bool, since its value is discarded, so <Forzada>false</Forzada>
                    // still yields "Forzada". When nothing matches, AuthorizationStatus is left
                    // unset.
                    if (!string.IsNullOrEmpty(itemPractice.AuthorizationResponse.ResponseCode) && itemPractice.AuthorizationResponse.ResponseCode.Substring(0, 1) == "B")
                    {
                        itemPractice.AuthorizationStatus = "OK";
                    }else if (!string.IsNullOrEmpty(itemPractice.AuthorizationResponse.ResponseCode) && itemPractice.AuthorizationResponse.ResponseCode.Substring(0, 1) == "M")
                    {
                        itemPractice.AuthorizationStatus = "Rechazada";
                    }
                    else if(bool.TryParse(practice.XPathSelectElement("Autorizacion/Forzada")?.Value, out _))
                    {
                        itemPractice.AuthorizationStatus = "Forzada";
                    }
                    else if(bool.TryParse(practice.XPathSelectElement("Autorizacion/Cancelada")?.Value, out _))
                    {
                        itemPractice.AuthorizationStatus = "Cancelada";
                    }
                    else if(bool.TryParse(practice.XPathSelectElement("Autorizacion/AuthManual")?.Value, out _))
                    {
                        itemPractice.AuthorizationStatus = "OK";
                    }
                    // Plan, coverage and provider depend only on the appointment, so every
                    // practice gets the same lookups, repeated per practice. FirstOrDefault leaves
                    // Plan or Cobertura null when nothing matches.
                    if(cita.IDPlan != null)
                    {
                        IEnumerable<Plan> plans = wfRepo.Planes.GetByEntityID(cita.IDPlan);
                        var plan = plans.FirstOrDefault();
                        itemPractice.Plan = plan;
                    }
                    if(cita.IDClient != null)
                    {
                        IEnumerable<Webfeel.Models.Cobertura> coberturas = wfRepo.Coberturas.GetByEntityID(cita.IDClient);
                        var cobertura = coberturas.FirstOrDefault();
                        itemPractice.Cobertura = cobertura;
                    }
                    if(cita.ProviderID != null)
                    {
                        Prestador prestador = wfRepo.Prestadores.Get(cita.ProviderID);
                        itemPractice.Provider = prestador;
                        itemPractice.ProviderID = cita.ProviderID;
                    }
                    // NroBono comes from the appointment's NroFactura, separate from the
                    // NumeroBono parsed into AuthorizationResponse above.
                    itemPractice.NroBono = cita.NroFactura;



                    citaPrestaciones.Add(itemPractice);
                }
                return citaPrestaciones;
            }
            return null;
        }
    }
}
