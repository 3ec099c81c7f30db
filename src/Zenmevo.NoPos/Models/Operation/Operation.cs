using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>Lo que se pide al financiador para un paciente: quién pide, cobertura, plan, afiliado y prácticas.</summary>
    public abstract class OperationRequest
    {
        /// <summary>Ambiente: T (pruebas) o P (producción).</summary>
        public string TestOProdu { get; set; }
        /// <summary>EntityID del usuario que pide.</summary>
        public string UserID { get; set; }
        public int ProviderID { get; set; }
        public int EffectorID { get; set; }
        public int PatientID { get; set; }
        public int HealthCoverageID { get; set; }
        public int HealthCoverageIVAID { get; set; }
        public int HealthPlanID { get; set; }
        public string AffiliateNumber { get; set; }
        public string Observations { get; set; }
        /// <summary>
        /// The practices requested. Each CitaPrestacion can carry its own AuthorizationResponse.
        /// </summary>
        public List<CitaPrestacion> Prestaciones { get; set; }
        public DateTime RequestStartTime { get; set; }
    }

    /// <summary>
    /// Eligibility and authorization requests carry the same data. Only the type tells which
    /// operation is asked for.
    /// </summary>
    public class ElegibilityRequest : OperationRequest { }

    public class AuthorizationRequest : OperationRequest { }

    /// <summary>Anulación de una autorización, por su código de control.</summary>
    public class CancellationRequest
    {
        public string TestOProdu { get; set; }
        public string UserID { get; set; }
        public string AuthorizationControlCode { get; set; }
        public string Observations { get; set; }
        public DateTime RequestStartTime { get; set; }
    }

    /// <summary>
    /// Fields shared by every answer. Success only says the financier answered; ResponseCode says
    /// how.
    /// </summary>
    public class OperationResponse
    {
        public int RequestID { get; set; }
        public int ResponseID { get; set; }
        public DateTime ResponseDateTime { get; set; }
        /// <summary>Si el financiador respondió (aunque sea para rechazar).</summary>
        public bool Success { get; set; }
        /// <summary>B: aprobada, M: rechazada, F: forzada, C: cancelada, E: error de comunicación.</summary>
        public string ResponseCode { get; set; }
        public string Message { get; set; }
        public string Observations { get; set; }
        /// <summary>La respuesta tal como llegó del financiador.</summary>
        public string XMLResponse { get; set; }
    }

    public class ElegibilityResponse : OperationResponse
    {
        /// <summary>
        /// The eligibility verdict itself, separate from Success.
        /// </summary>
        public bool ElegibilityStatus { get; set; }
        public string CondIVA { get; set; }
    }

    /// <summary>La respuesta a una autorización; también la de cada práctica (CitaPrestacion.AuthorizationResponse).</summary>
    public class AuthorizationResponse : ElegibilityResponse
    {
        public int ID { get; set; }
        public bool IsAuthorized { get; set; }
        public decimal AuthorizedQuantity { get; set; }
        public string AuthorizationControlCode { get; set; }
        public string ResponseMessage { get; set; }
        public int? NumeroBono { get; set; }
        public decimal? Copago { get; set; }
        /// <summary>
        /// Starts as an empty list so per-practice answers can be added without a null check.
        /// </summary>
        public List<AuthorizationPracticeResponse> AuthorizationPracticesResponse { get; set; } = new List<AuthorizationPracticeResponse>();
    }

    /// <summary>
    /// One practice within an authorization answer. It pairs the requested Quantity with the
    /// AuthorizedQuantity and carries the financier's codes for that practice.
    /// </summary>
    public class AuthorizationPracticeResponse
    {
        public int SetID { get; set; }
        public Prestacion Prestacion { get; set; }
        public int Quantity { get; set; }
        public decimal AuthorizedQuantity { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public string AuthorizationCode { get; set; }
        public string IdControlFinanciador { get; set; }
        public string DescripcionForzado { get; set; }
        public int? NroBono { get; set; }
        public decimal? Copago { get; set; }
    }

    public class CancellationResponse : OperationResponse
    {
        /// <summary>El código de la anulación.</summary>
        public string AuthorizationControlCode { get; set; }
        /// <summary>El código de la autorización anulada.</summary>
        public string CancelledControlCode { get; set; }
    }

    /// <summary>Filtros de la consulta de solicitudes; UserID pide limitarla a lo que ese usuario puede ver (ProviderIDs).</summary>
    public class QueryCriteria
    {
        public string UserID { get; set; }
        /// <summary>
        /// The providers that UserID may see.
        /// </summary>
        public List<int> ProviderIDs { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        /// <summary>E: elegibilidad, A: autorización, M: autorización manual, C: anulación.</summary>
        public string RequestType { get; set; }
        public int? ProviderID { get; set; }
        public int? PatientID { get; set; }
        public int? HealthCoverageID { get; set; }
        public string AffiliateNumber { get; set; }
        public string AuthorizationControlCode { get; set; }
    }

    /// <summary>Una solicitud con su respuesta.</summary>
    public class RequestView
    {
        public int RequestID { get; set; }
        public string RequestType { get; set; }
        public DateTime RequestDateTime { get; set; }
        public string UserID { get; set; }
        public int? ProviderID { get; set; }
        public int? PatientID { get; set; }
        public int? HealthCoverageID { get; set; }
        public int? HealthPlanID { get; set; }
        public string AffiliateNumber { get; set; }
        /// <summary>
        /// The response fields are nullable so that a request can be shown without a response.
        /// </summary>
        public int? ResponseID { get; set; }
        public DateTime? ResponseDateTime { get; set; }
        public bool? Success { get; set; }
        public bool? ElegibilityStatus { get; set; }
        public bool? IsAuthorized { get; set; }
        public decimal? AuthorizedQuantity { get; set; }
        public string AuthorizationControlCode { get; set; }
        public string ResponseCode { get; set; }
        public string Message { get; set; }
        public bool Cancelled { get; set; }
    }
}
