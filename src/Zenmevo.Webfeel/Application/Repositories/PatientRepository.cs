using System.Collections.Generic;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        public PatientRepository Patients => new PatientRepository(dbContext);
    }

    public partial class PatientRepository : RepositoryBase
    {
        public PatientRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Pacientes activos con ese número de documento (del tipo dado, si se da), a lo sumo pageSize.</summary>
        public List<Paciente> Search(string nroDoc, string tipoDoc = null, int pageSize = 50) =>
            QueryRoles<Paciente>("WHERE er.RoleID = @role AND er.DateTo IS NULL AND " + XmlValue("er.ConsolidatedXML", Paciente.NumeroDocumentoXPath) + " = @nroDoc"
                + (tipoDoc == null ? "" : " AND UPPER(" + XmlValue("er.ConsolidatedXML", Paciente.TipoDocumentoXPath) + ") = UPPER(@tipoDoc)")
                + " ORDER BY er.EntRoleID OFFSET 0 ROWS FETCH NEXT @pageSize ROWS ONLY",
                new { role = (int)Roles.Paciente, nroDoc, tipoDoc, pageSize });
    }
}
