/*
 * Searches patients' periodic sessions from a criteria object. Each field that is set adds one AND
 * condition, and the criteria object itself is passed as the Dapper parameter source. The query
 * runs on the context's connection and transaction, and the results are ordered by weekday and
 * time. When asked, the sessions' patients are loaded in a single extra query and attached to each
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Sesiones periódicas de los pacientes.</summary>
    public partial class SesionesRepository : RepositoryBase
    {
        public SesionesRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Las sesiones del paciente, del agendable y del día de la semana dados, vigentes en algún día del período; con datos, con su paciente.</summary>
        public async Task<List<Sesion>> Search(CriterioBuscaSesiones criterio)
        {
            // "1 = 1" lets every optional condition be joined with AND.
            var where = new List<string> { "1 = 1" };
            if (criterio.PacienteID > 0) where.Add("PacienteID = @PacienteID");
            // The agendable is matched through AgendaAgendable, so sessions in any agenda linked
            // to it are returned.
            if (criterio.AgendableID != null) where.Add("AgendaID IN (SELECT AgendaID FROM AgendaAgendable WHERE AgendableID = @AgendableID)");
            if (criterio.DiaSemana > 0) where.Add("DiaSemana = @DiaSemana");
            // Together with the next condition, this keeps sessions whose validity overlaps the
            // range; a default DateTime leaves that side open.
            if (criterio.Desde != default(DateTime)) where.Add("VigenciaHasta >= @Desde");
            if (criterio.Hasta != default(DateTime)) where.Add("VigenciaDesde <= @Hasta");
            if (criterio.SoloActivas) where.Add("Activa = 1");
            // Passing dbContext.Transaction lets the query run inside the caller's open
            // transaction.
            var sesiones = (await dbContext.Connection.QueryAsync<Sesion>("SELECT IdSesion, AgendaID, PacienteID, DiaSemana, Hora, VigenciaDesde, VigenciaHasta, Periodicidad, Activa FROM Sesion WHERE "
                + string.Join(" AND ", where) + " ORDER BY DiaSemana, Hora", criterio, dbContext.Transaction).ConfigureAwait(false)).ToList();
            // Any nonzero TraerDatos loads patients; with no sessions, the lookup is skipped.
            if (criterio.TraerDatos != 0 && sesiones.Count > 0)
            {
                // Each patient ID is looked up once. A session whose patient is not found gets a
                // null Paciente.
                var pacientes = QueryRoles<Paciente>("WHERE er.EntRoleID IN @ids", new { ids = sesiones.Select(s => s.PacienteID).Distinct().ToList() }).ToDictionary(p => p.EntRoleID);
                sesiones.ForEach(s => s.Paciente = pacientes.TryGetValue(s.PacienteID, out var p) ? p : null);
            }
            return sesiones;
        }
    }
}
