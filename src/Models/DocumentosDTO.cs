/*
 * Identifies a document by act ID, patient role ID and document type.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class DocumentDTO
    {
        public string ActId { get; set; }
        public int PatientEntRoleID { get; set; }
        public string DocumentType { get; set; }
    }
}
