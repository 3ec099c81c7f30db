using System;

namespace Zenmevo.Webfeel.Models.CID
{
    /// <summary>Una ejecución de una acción (envío del consentimiento, recordatorio ...) de un caso del proveedor de consentimiento informado digital.</summary>
    public class CIDActionExecution
    {
        public string Id { get; set; }
        public string CaseId { get; set; }
        public string AccessCode { get; set; }
        public string SedeId { get; set; }
        public string PrestacionId { get; set; }
        public string Action { get; set; }
        /// <summary>Pending, Completed o Failed.</summary>
        public string Status { get; set; }
        public string Message { get; set; }
        public int Attempts { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? LastExecutionAt { get; set; }
    }

    /// <summary>
    /// This carries only the Id of the CIDActionExecution to run again.
    /// </summary>
    public class CIDRetryActionExecutionDTO
    {
        public string ActionExecutionId { get; set; }
    }
}
