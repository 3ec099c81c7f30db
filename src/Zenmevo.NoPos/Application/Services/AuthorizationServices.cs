/*
 * Sends eligibility, authorization and cancellation requests to the payer as XML through the
 * HLServer bridge, and resolves manual authorizations and manual cancellations locally without it.
 * Each operation first inserts a Request row in authorizationDB. After the answer, or after a
 * network, timeout or XML failure, it inserts a Response row linked by RequestID, and that Request
 * ID also seeds the manual control codes. webfeelDb supplies the external codes of provider,
 * coverage and plan, and it receives the annulment of a cancelled code. Consultar renumbers the
 * non-local practices with SetID, and Authorize and ParsePracticesToModel rely on that numbering
 * to pair answers with practices.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Dapper;
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services.HLServer;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.NoPos.Application.Services
{
    /// <summary>Autorizaciones sin POS: elegibilidad, autorización y anulación ante el financiador por HLServer, autorización
    /// manual y conectividad. Cada solicitud y su respuesta quedan en authorizationDB (Request, Response).</summary>
    public class AuthorizationServices
    {
        /// <summary>
        /// Sends a request XElement and returns an XDocument whose Root holds the answer; its
        /// EntityID identifies HLServer in EntityRelation when codes are translated.
        /// </summary>
        private readonly HLServerAuthorizationBridge bridge;
        private readonly IDbConnectionFactory authorizationDb;
        private readonly IDbConnectionFactory webfeelDb;

        public AuthorizationServices(HLServerAuthorizationBridge bridge, IDbConnectionFactory authorizationDb, IDbConnectionFactory webfeelDb)
        {
            this.bridge = bridge;
            this.authorizationDb = authorizationDb;
            this.webfeelDb = webfeelDb;
        }

        /// <summary>Las prácticas que la institución resuelve sin el financiador.</summary>
        private static bool EsLocal(CitaPrestacion p) => new[] { "FORZADA", "CANCELADA", "MANUAL" }.Contains(p.AuthorizationStatus?.ToUpperInvariant());

        /// <summary>
        /// No reader callback is passed, so only the fields common to every answer are filled.
        /// </summary>
        public async Task<ElegibilityResponse> CheckElegibility(ElegibilityRequest request)
        {
            var response = new ElegibilityResponse();
            await Consultar(request, "E", "Elegibilidad", response, null).ConfigureAwait(false);
            return response;
        }

        /// <summary>Pide al financiador las prácticas que no son locales; cada una lleva su SetID (su orden en el pedido).</summary>
        public async Task<AuthorizationResponse> Authorize(AuthorizationRequest request)
        {
            var response = new AuthorizationResponse();
            // The callback runs inside Consultar's try block after the common fields are set, so
            // it fills only the authorization-specific ones.
            await Consultar(request, "A", "Autorizacion", response, respuesta =>
            {
                response.IsAuthorized = (bool?)respuesta.Element("Autorizada") ?? false;
                response.AuthorizationControlCode = (string)respuesta.Element("CodigoControl");
                // A missing Practicas element gives an empty list rather than null, so the Sum
                // below and ParsePracticesToModel can enumerate it.
                response.AuthorizationPracticesResponse = respuesta.Element("Practicas")?.Elements("Practica").Select(p => new AuthorizationPracticeResponse
                {
                    SetID = (int)p.Attribute("SetID"),
                    Quantity = (int)p.Attribute("Cantidad"),
                    AuthorizedQuantity = (decimal)p.Attribute("Autorizada"),
                    ResponseCode = (string)p.Attribute("Respuesta"),
                    ResponseMessage = (string)p.Attribute("Mensaje"),
                    IdControlFinanciador = (string)p.Attribute("IdControlFinanciador"),
                    AuthorizationCode = (decimal)p.Attribute("Autorizada") > 0 ? response.AuthorizationControlCode : null,
                    Prestacion = request.Prestaciones.FirstOrDefault(x => x.SetID == (int)p.Attribute("SetID"))?.Prestacion
                }).ToList() ?? new List<AuthorizationPracticeResponse>();
                // Adds decimals across practices; for example, answers of 1 and 0.5 give 1.5.
                response.AuthorizedQuantity = response.AuthorizationPracticesResponse.Sum(p => p.AuthorizedQuantity);
            }).ConfigureAwait(false);
            // ResponseID was set by Consultar when it saved the Response row.
            response.ID = response.ResponseID;
            return response;
        }

        /// <summary>Las prácticas del pedido con la respuesta que tuvo cada una; las locales quedan como vinieron.</summary>
        public List<CitaPrestacion> ParsePracticesToModel(AuthorizationResponse response, AuthorizationRequest request) =>
            (request.Prestaciones ?? new List<CitaPrestacion>()).Select(p =>
            {
                // FORZADA, CANCELADA and MANUAL practices were never sent, so they keep their own
                // status and codes.
                if (EsLocal(p)) return p;
                // Pairing by SetID works only because Consultar numbered the sent practices 1..n
                // in the same request objects.
                var r = response.AuthorizationPracticesResponse.FirstOrDefault(x => x.SetID == p.SetID);
                p.IdControlFinanciador = r?.IdControlFinanciador;
                p.AuthorizationCode = r?.AuthorizationCode;
                // Code "B" becomes "OK" and any other code becomes "Rechazada"; a practice with no
                // answer gets a null status.
                p.AuthorizationStatus = r == null ? null : r.ResponseCode == "B" ? "OK" : "Rechazada";
                p.AuthorizationRequestID = response.RequestID;
                p.AuthorizationResponseID = response.ResponseID;
                p.AuthorizationRequestDateTime = request.RequestStartTime;
                // Each practice gets its own response object, with the shared header values plus
                // its own answer; a lifted comparison against null makes IsAuthorized false when
                // there is no answer.
                p.AuthorizationResponse = new AuthorizationResponse
                {
                    ID = response.ResponseID, ResponseID = response.ResponseID, RequestID = response.RequestID, ResponseDateTime = response.ResponseDateTime,
                    Success = response.Success, ElegibilityStatus = response.ElegibilityStatus, CondIVA = response.CondIVA,
                    IsAuthorized = r?.AuthorizedQuantity > 0, AuthorizedQuantity = r?.AuthorizedQuantity ?? 0,
                    AuthorizationControlCode = r?.AuthorizationCode, ResponseCode = r?.ResponseCode, ResponseMessage = r?.ResponseMessage
                };
                // The request's own practice objects are changed and returned, not copies.
                return p;
            }).ToList();

        /// <summary>Autorización resuelta en la institución: cada práctica según su estado (Forzada F, Cancelada C, Rechazada M,
        /// las demás autorizadas B), con un código de control propio.</summary>
        public AuthorizationResponse ManualAuthorize(AuthorizationRequest request)
        {
            // A null list is treated as empty, so a Request row and a Response row are still
            // written, with IsAuthorized false.
            var practicas = request.Prestaciones ?? new List<CitaPrestacion>();
            var response = new AuthorizationResponse { Success = true, ElegibilityStatus = true, ResponseCode = "B", Message = "Autorización manual" };
            using (var db = authorizationDb.CreateConnection())
            {
                // The Request row is saved first because its identity builds the control code.
                response.RequestID = Guardar(db, Fila(request, "M", Solicitud("AutorizacionManual", request.TestOProdu, practicas)));
                // D8 pads to eight digits; for example, RequestID 123 gives "MAN00000123".
                response.AuthorizationControlCode = "MAN" + response.RequestID.ToString("D8");
                // Numbering starts at 1 in list order and is independent of the SetID written into
                // the saved XML.
                int set = 0;
                response.AuthorizationPracticesResponse = practicas.Select(p =>
                {
                    var (codigo, mensaje) = Manual(p);
                    return new AuthorizationPracticeResponse
                    {
                        SetID = ++set, Prestacion = p.Prestacion, Quantity = p.Cantidad, AuthorizedQuantity = codigo == "M" || codigo == "C" ? 0 : p.Cantidad,
                        ResponseCode = codigo, ResponseMessage = mensaje, AuthorizationCode = p.AuthorizationCode ?? response.AuthorizationControlCode,
                        DescripcionForzado = p.MotivoDeForzado, NroBono = p.NroBono, Copago = p.Copago
                    };
                }).ToList();
                response.IsAuthorized = response.AuthorizationPracticesResponse.Any(p => p.AuthorizedQuantity > 0);
                response.AuthorizedQuantity = response.AuthorizationPracticesResponse.Sum(p => p.AuthorizedQuantity);
                response.ResponseDateTime = DateTime.Now;
                // This saved row, with its control code and IsAuthorized, is what
                // CancelAuthorization later looks up; if nothing was authorized, no row qualifies
                // for cancellation.
                response.ID = response.ResponseID = Guardar(db, response);
            }
            return response;
        }

        private static (string, string) Manual(CitaPrestacion p)
        {
            // Matching ignores case; a null status, or any status not listed, counts as authorized
            // ("B").
            switch (p.AuthorizationStatus?.ToUpperInvariant())
            {
                case "FORZADA": return ("F", "Autorización forzada");
                case "CANCELADA": return ("C", "Prestación cancelada" + (string.IsNullOrEmpty(p.MotivoCancelacion) ? "" : ": " + p.MotivoCancelacion));
                case "RECHAZADA": return ("M", "Rechazada");
                default: return ("B", "Autorizada manualmente");
            }
        }

        /// <summary>Anula una autorización vigente: la del financiador, ante HLServer; la manual, aquí. Una sola vez.</summary>
        public async Task<CancellationResponse> CancelAuthorization(CancellationRequest request)
        {
            string code = request.AuthorizationControlCode;
            var response = new CancellationResponse { CancelledControlCode = code };
            using (var db = authorizationDb.CreateConnection())
            {
                // Only an authorization ("A") or manual ("M") request whose response carries this
                // code and was authorized qualifies; with several matches, the first row returned
                // is used.
                var original = db.Query<RequestRow>(@"SELECT r.*, s.ID AS ResponseID, s.Cancelled FROM Request r JOIN Response s ON s.RequestID = r.ID
 WHERE s.AuthorizationControlCode = @code AND r.RequestType IN ('A', 'M') AND s.IsAuthorized = 1", new { code }).FirstOrDefault();
                // Ambiente defaults to "T" when the request gives none, as in Solicitud.
                var solicitud = new XElement("Solicitud", new XAttribute("Operacion", "Anulacion"), new XAttribute("Ambiente", request.TestOProdu ?? "T"),
                    new XElement("CodigoControl", code), new XElement("Motivo", request.Observations));
                // Patient and provider data are copied from the original when one exists, so the
                // cancellation row can be found by the same filters.
                var fila = new RequestRow
                {
                    RequestType = "C", RequestDateTime = request.RequestStartTime, TestOProdu = request.TestOProdu, UserID = request.UserID,
                    ProviderID = original?.ProviderID, EffectorID = original?.EffectorID, PatientID = original?.PatientID, HealthCoverageID = original?.HealthCoverageID,
                    HealthPlanID = original?.HealthPlanID, AffiliateNumber = original?.AffiliateNumber, Observations = request.Observations,
                    AuthorizationControlCode = code, XMLRequest = solicitud.ToString(SaveOptions.DisableFormatting)
                };
                // Saved before any check, so refused attempts (unknown or already cancelled) are
                // logged too.
                response.RequestID = Guardar(db, fila);
                if (original == null)
                    response.Message = "No hay una autorización con el código " + code;
                else if (original.Cancelled)
                    response.Message = "La autorización " + code + " ya fue anulada";
                else if (original.RequestType == "M")
                {
                    response.Success = true;
                    // A manual authorization is cancelled without calling HLServer; for example,
                    // RequestID 45 gives "ANU00000045".
                    response.AuthorizationControlCode = "ANU" + response.RequestID.ToString("D8");
                    response.Message = "Autorización manual anulada";
                }
                else
                {
                    try
                    {
                        var respuesta = (await bridge.Send(solicitud).ConfigureAwait(false)).Root;
                        // Success comes only from the Anulada element of the answer; when it is
                        // missing, the result is false.
                        response.Success = (bool?)respuesta.Element("Anulada") ?? false;
                        response.AuthorizationControlCode = (string)respuesta.Element("CodigoControl");
                        response.Message = (string)respuesta.Element("Mensaje");
                        response.XMLResponse = respuesta.ToString(SaveOptions.DisableFormatting);
                    }
                    catch (Exception ex) when (SinRespuesta(ex))
                    {
                        // Network, timeout and XML failures leave Success false with the reason in
                        // Message; other exceptions propagate before any Response row is written.
                        response.Message = SinRespuestaMensaje + ex.Message;
                    }
                }
                // "C" marks an accepted cancellation and "M" a refused one.
                response.ResponseCode = response.Success ? "C" : "M";
                response.ResponseDateTime = DateTime.Now;
                // The code stored with this row is the new one from the cancellation (the ANU code
                // or HLServer's), not the cancelled one, which stays in the Request row.
                response.ResponseID = Guardar(db, response);
                // Dapper reads @ResponseID from the original row, marking the authorization's
                // Response row so it cannot be cancelled again.
                if (response.Success)
                    db.Execute("UPDATE Response SET Cancelled = 1 WHERE ID = @ResponseID", original);
            }
            // Runs after the authorizationDB connection is closed, and passes the cancelled code
            // to DWCitasIO.Anular; the cast requires webfeelDb to return a SqlConnection.
            if (response.Success)
                using (var webfeel = webfeelDb.CreateConnection())
                    new DWCitasIO((SqlConnection)webfeel, null).Anular(code);
            return response;
        }

        /// <summary>Si la cobertura opera en línea con el prestador (en la empresa y la sede, si la conectividad se limita a ellas).</summary>
        public bool CheckConnectivity(int coberturaID, int prestadorID, int? empresaID = null, int? sedeID = null)
        {
            // A Conectividad row with a null EmpresaID or SedeID applies to any company or site; a
            // null empresaID or sedeID argument matches only such rows. The row must also be in
            // force now: DateFrom in the past, and DateTo null or not yet reached.
            using (var db = authorizationDb.CreateConnection())
                return db.ExecuteScalar<int>(@"SELECT COUNT(*) FROM Conectividad WHERE HealthCoverageID = @coberturaID AND ProviderID = @prestadorID
 AND (EmpresaID IS NULL OR EmpresaID = @empresaID) AND (SedeID IS NULL OR SedeID = @sedeID) AND DateFrom <= GETDATE() AND (DateTo IS NULL OR DateTo >= GETDATE())",
                    new { coberturaID, prestadorID, empresaID, sedeID }) > 0;
        }

        private const string SinRespuestaMensaje = "Sin respuesta de HLServer: ";

        /// <summary>
        /// Only these three exception types count as "no answer"; the catch filters use this to
        /// decide what to log instead of rethrowing.
        /// </summary>
        private static bool SinRespuesta(Exception ex) => ex is HttpRequestException || ex is TaskCanceledException || ex is XmlException;

        /// <summary>Envía el pedido a HLServer con los códigos que HLServer da a la cobertura, el plan y el prestador, y guarda pedido y respuesta.</summary>
        private async Task Consultar(OperationRequest request, string tipo, string operacion, ElegibilityResponse response, Action<XElement> leer)
        {
            // Local practices are not sent. The remaining ones are renumbered in place; for
            // example, with three practices where the middle one is FORZADA, the first gets SetID
            // 1 and the third gets 2.
            var pendientes = (request.Prestaciones ?? new List<CitaPrestacion>()).Where(p => !EsLocal(p)).ToList();
            for (int i = 0; i < pendientes.Count; i++) pendientes[i].SetID = i + 1;
            var solicitud = Solicitud(operacion, request.TestOProdu, pendientes);
            // Provider, coverage and plan go as HLServer's codes; effector, patient and the other
            // values go as received. AddFirst puts these elements before Practicas.
            using (var db = webfeelDb.CreateConnection())
                solicitud.AddFirst(new XElement("Usuario", request.UserID), new XElement("Prestador", Codigo(db, request.ProviderID)),
                    new XElement("Efector", request.EffectorID), new XElement("Cobertura", Codigo(db, request.HealthCoverageID)),
                    new XElement("Plan", Codigo(db, request.HealthPlanID)), new XElement("CondicionIVA", request.HealthCoverageIVAID),
                    new XElement("Afiliado", request.AffiliateNumber), new XElement("Paciente", request.PatientID), new XElement("Observaciones", request.Observations));
            using (var db = authorizationDb.CreateConnection())
            {
                // The Request row exists before the call, so a failed send still leaves a record
                // with its RequestID.
                response.RequestID = Guardar(db, Fila(request, tipo, solicitud));
                try
                {
                    var respuesta = (await bridge.Send(solicitud).ConfigureAwait(false)).Root;
                    // Success means HLServer answered, not that the patient is eligible;
                    // ElegibilityStatus defaults to false when Elegible is absent.
                    response.Success = true;
                    response.ElegibilityStatus = (bool?)respuesta.Element("Elegible") ?? false;
                    response.CondIVA = (string)respuesta.Element("CondicionIVA");
                    response.ResponseCode = (string)respuesta.Element("Codigo");
                    response.Message = (string)respuesta.Element("Mensaje");
                    response.Observations = (string)respuesta.Element("Observaciones");
                    response.XMLResponse = respuesta.ToString(SaveOptions.DisableFormatting);
                    leer?.Invoke(respuesta);
                }
                catch (Exception ex) when (SinRespuesta(ex))
                {
                    // "E" marks a request that got no answer, and Success stays false.
                    response.ResponseCode = "E";
                    response.Message = SinRespuestaMensaje + ex.Message;
                }
                // The Response row is written both when HLServer answered and when it failed with
                // one of the caught errors.
                response.ResponseDateTime = DateTime.Now;
                response.ResponseID = Guardar(db, response);
            }
        }

        /// <summary>
        /// Ambiente falls back to "T", Codigo to 0 without a Prestacion, Cantidad to at least 1 (0
        /// or a negative number sends 1), and Estado to an empty string.
        /// </summary>
        private static XElement Solicitud(string operacion, string ambiente, IEnumerable<CitaPrestacion> practicas) =>
            new XElement("Solicitud", new XAttribute("Operacion", operacion), new XAttribute("Ambiente", ambiente ?? "T"),
                new XElement("Practicas", practicas.Select(p => new XElement("Practica", new XAttribute("SetID", p.SetID),
                    new XAttribute("Codigo", p.Prestacion?.Code ?? 0), new XAttribute("Cantidad", Math.Max(1, p.Cantidad)), new XAttribute("Estado", p.AuthorizationStatus ?? "")))));

        /// <summary>El código que HLServer da al rol (ExternalID de su relación con él); si no tiene, el EntRoleID.</summary>
        private string Codigo(IDbConnection db, int entRoleID) =>
            db.ExecuteScalar<string>(@"SELECT TOP 1 r.XMLData.value('(/EntityRelation/ExternalID/text())[1]', 'nvarchar(200)') FROM EntityRelation r
 JOIN EntityRole er ON er.EntityID = r.EntityRelatedID AND er.RoleID = r.RolRelatedID WHERE r.EntityID = @sistema AND er.EntRoleID = @entRoleID",
                new { sistema = bridge.EntityID, entRoleID }) ?? entRoleID.ToString();

        /// <summary>
        /// Dapper maps columns by name; ResponseID and Cancelled are filled only by the join in
        /// CancelAuthorization and are not written by the insert.
        /// </summary>
        private class RequestRow
        {
            public int ID { get; set; }
            public string RequestType { get; set; }
            public DateTime RequestDateTime { get; set; }
            public string TestOProdu { get; set; }
            public string UserID { get; set; }
            public int? ProviderID { get; set; }
            public int? EffectorID { get; set; }
            public int? PatientID { get; set; }
            public int? HealthCoverageID { get; set; }
            public int? HealthPlanID { get; set; }
            public string AffiliateNumber { get; set; }
            public string Observations { get; set; }
            public string AuthorizationControlCode { get; set; }
            public string XMLRequest { get; set; }
            public int ResponseID { get; set; }
            public bool Cancelled { get; set; }
        }

        /// <summary>
        /// AuthorizationControlCode is left null here; only the cancellation row sets it.
        /// </summary>
        private static RequestRow Fila(OperationRequest r, string tipo, XElement solicitud) => new RequestRow
        {
            RequestType = tipo, RequestDateTime = r.RequestStartTime, TestOProdu = r.TestOProdu, UserID = r.UserID, ProviderID = r.ProviderID,
            EffectorID = r.EffectorID, PatientID = r.PatientID, HealthCoverageID = r.HealthCoverageID, HealthPlanID = r.HealthPlanID,
            AffiliateNumber = r.AffiliateNumber, Observations = r.Observations, XMLRequest = solicitud.ToString(SaveOptions.DisableFormatting)
        };

        /// <summary>
        /// OUTPUT INSERTED.ID returns the new identity, which becomes the RequestID of the matching
        /// Response row.
        /// </summary>
        private static int Guardar(IDbConnection db, RequestRow fila) =>
            db.ExecuteScalar<int>(@"INSERT INTO Request (RequestType, RequestDateTime, TestOProdu, UserID, ProviderID, EffectorID, PatientID, HealthCoverageID, HealthPlanID,
 AffiliateNumber, Observations, AuthorizationControlCode, XMLRequest) OUTPUT INSERTED.ID VALUES (@RequestType, @RequestDateTime, @TestOProdu, @UserID, @ProviderID,
 @EffectorID, @PatientID, @HealthCoverageID, @HealthPlanID, @AffiliateNumber, @Observations, @AuthorizationControlCode, @XMLRequest)", fila);

        /// <summary>
        /// The as-casts take the eligibility and authorization fields only when the response is of
        /// those types. The control code comes from an authorization response, or else from a
        /// cancellation response.
        /// </summary>
        private static int Guardar(IDbConnection db, OperationResponse r)
        {
            var e = r as ElegibilityResponse;
            var a = r as AuthorizationResponse;
            return db.ExecuteScalar<int>(@"INSERT INTO Response (RequestID, ResponseDateTime, Success, ElegibilityStatus, IsAuthorized, AuthorizedQuantity, CondIVA,
 AuthorizationControlCode, ResponseCode, Message, XMLResponse) OUTPUT INSERTED.ID VALUES (@RequestID, @ResponseDateTime, @Success, @ElegibilityStatus, @IsAuthorized,
 @AuthorizedQuantity, @CondIVA, @AuthorizationControlCode, @ResponseCode, @Message, @XMLResponse)",
                new
                {
                    r.RequestID, r.ResponseDateTime, r.Success, ElegibilityStatus = e?.ElegibilityStatus, IsAuthorized = a?.IsAuthorized, AuthorizedQuantity = a?.AuthorizedQuantity,
                    e?.CondIVA, AuthorizationControlCode = a?.AuthorizationControlCode ?? (r as CancellationResponse)?.AuthorizationControlCode, r.ResponseCode, r.Message, r.XMLResponse
                });
        }
    }

    /// <summary>Consulta de las solicitudes de authorizationDB con su respuesta, las más recientes primero.</summary>
    public class AuthorizationQueries
    {
        private readonly IDbConnectionFactory authorizationDb;

        public AuthorizationQueries(IDbConnectionFactory authorizationDb)
        {
            this.authorizationDb = authorizationDb;
        }

        /// <summary>Con UserID, sólo las solicitudes de ese usuario y las de sus prestadores (ProviderIDs, si se dieron).</summary>
        public async Task<IEnumerable<RequestView>> Query(QueryCriteria criteria)
        {
            // The "1 = 1" term keeps the SQL valid when no filter is given, in which case every
            // request is returned.
            var where = new List<string> { "1 = 1" };
            if (criteria.DateFrom != null) where.Add("r.RequestDateTime >= @DateFrom");
            // The upper bound is exclusive at the next midnight, so a DateTo anywhere on a day
            // includes that whole day.
            if (criteria.DateTo != null) where.Add("r.RequestDateTime < @Hasta");
            if (criteria.RequestType != null) where.Add("r.RequestType = @RequestType");
            if (criteria.ProviderID != null) where.Add("r.ProviderID = @ProviderID");
            if (criteria.PatientID != null) where.Add("r.PatientID = @PatientID");
            if (criteria.HealthCoverageID != null) where.Add("r.HealthCoverageID = @HealthCoverageID");
            if (criteria.AffiliateNumber != null) where.Add("r.AffiliateNumber = @AffiliateNumber");
            // Matches the response's code for authorizations, or the request's code for
            // cancellation rows.
            if (criteria.AuthorizationControlCode != null) where.Add("(s.AuthorizationControlCode = @AuthorizationControlCode OR r.AuthorizationControlCode = @AuthorizationControlCode)");
            // UserID restricts the results; ProviderIDs widens them to those providers, and Dapper
            // expands IN @ProviderIDs into a list. ProviderIDs is ignored without a UserID.
            if (criteria.UserID != null) where.Add(criteria.ProviderIDs == null ? "r.UserID = @UserID" : "(r.UserID = @UserID OR r.ProviderID IN @ProviderIDs)");
            // The criteria's properties become the parameters; Hasta is added because the SQL
            // needs the adjusted date, not DateTo itself.
            var param = new DynamicParameters(criteria);
            param.Add("Hasta", criteria.DateTo?.Date.AddDays(1));
            // The LEFT JOIN keeps requests that have no Response row, whose response fields come
            // back null and Cancelled as 0. Results are newest first, with ties ordered by ID.
            using (var db = authorizationDb.CreateConnection())
                return (await db.QueryAsync<RequestView>(@"SELECT r.ID AS RequestID, r.RequestType, r.RequestDateTime, r.UserID, r.ProviderID, r.PatientID, r.HealthCoverageID,
 r.HealthPlanID, r.AffiliateNumber, s.ID AS ResponseID, s.ResponseDateTime, s.Success, s.ElegibilityStatus, s.IsAuthorized, s.AuthorizedQuantity,
 ISNULL(s.AuthorizationControlCode, r.AuthorizationControlCode) AS AuthorizationControlCode, s.ResponseCode, s.Message, ISNULL(s.Cancelled, 0) AS Cancelled
 FROM Request r LEFT JOIN Response s ON s.RequestID = r.ID WHERE " + string.Join(" AND ", where) + " ORDER BY r.RequestDateTime DESC, r.ID DESC", param).ConfigureAwait(false)).ToList();
        }
    }
}
