using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>
    /// Las sedes, agendables, especialidades y prestaciones vigentes, como participantes de las agendas: un filtro por otro
    /// participante deja los que comparten con él una agenda abierta; withAgendas deja sólo los que están en alguna.
    /// Sin datosCompletos, cada uno va sólo con su id y su descripción.
    /// </summary>
    public partial class ParticipantesAgendasService : RepositoryBase
    {
        public ParticipantesAgendasService(DBContext dbContext) : base(dbContext) { }

        /// <summary>empresas: sólo los agendables de esas empresas (sin empresas, todos).</summary>
        public IEnumerable<Agendable> GetAgendables(bool withAgendas, int? sede = null, int? especialidad = null, bool datosCompletos = false, List<string> empresas = null, bool useCollate = false, int? agendable = null)
        {
            // Only roles with no DateTo count. A sede or specialty filter forces the agenda
            // condition even when withAgendas is false.
            var agendables = QueryRole<Agendable>(Roles.Agendable, "er.DateTo IS NULL"
                + (empresas == null ? "" : " AND " + AgendablesRepository.DeEmpresas(useCollate))
                + (agendable == null ? "" : " AND er.EntRoleID = @agendable")
                + EnAgendas("Agendable", withAgendas || sede != null || especialidad != null, sede, especialidad, null)
                + " ORDER BY p.SurNames, p.Names", new { empresas, agendable, sede, especialidad });
            // The short form puts FullName into Description.
            return datosCompletos ? agendables : agendables.Select(a => new Agendable { EntRoleID = a.EntRoleID, Description = a.FullName }).ToList();
        }

        public IEnumerable<Especialidad> GetEspecialidades(bool withAgendas, int? sede = null, int? agendable = null, bool datosCompletos = false)
        {
            // A sede or agendable filter forces the agenda condition. The ordering is done in
            // memory, after the query.
            var especialidades = QueryRole<Especialidad>(Roles.Especialidad, "er.DateTo IS NULL" + EnAgendas("Especialidad", withAgendas || sede != null || agendable != null, sede, null, agendable),
                new { sede, agendable }).OrderBy(e => e.Description);
            return datosCompletos ? especialidades.ToList() : especialidades.Select(e => new Especialidad { EntRoleID = e.EntRoleID, Description = e.Description }).ToList();
        }

        /// <summary>loggedEmpresaEntityIDs: sólo las sedes de esas empresas; entityRoleId: sólo las sedes relacionadas con ese agendable.
        /// Sin datosCompletos, cada sede va también con su EntityID.</summary>
        public IEnumerable<Sede> GetSedes(bool withAgendas, int? roleEspecialidadId = null, int? agendable = null, bool datosCompletos = false, List<string> loggedEmpresaEntityIDs = null, bool useCollate = false, int? entityRoleId = null)
        {
            // entityRoleId keeps the sedes linked by a SedeAgendable relation to the entity of
            // that role. Both sides are compared through EntityID, not EntRoleID.
            var sedes = QueryRole<Sede>(Roles.Sede, "er.DateTo IS NULL"
                + (loggedEmpresaEntityIDs == null ? "" : " AND " + SedeRepository.DeEmpresas(useCollate))
                + (entityRoleId == null ? "" : " AND er.EntityID" + Collate(useCollate) + @" IN (SELECT rel.EntityID FROM EntityRelation rel WHERE rel.RelationType = 'SedeAgendable'
 AND rel.EntityRelatedID = (SELECT ag.EntityID FROM EntityRole ag WHERE ag.EntRoleID = @entityRoleId))")
                + (withAgendas || roleEspecialidadId != null || agendable != null ? " AND er.EntRoleID IN (" + SelectAgendas("SedeID", false, null, roleEspecialidadId, agendable) + ")" : ""),
                new { empresas = loggedEmpresaEntityIDs, especialidad = roleEspecialidadId, agendable, entityRoleId }).OrderBy(s => s.Description);
            // Unlike the other short forms, this one also keeps EntityID.
            return datosCompletos ? sedes.ToList() : sedes.Select(s => new Sede { EntRoleID = s.EntRoleID, EntityID = s.EntityID, Description = s.Description }).ToList();
        }

        /// <summary>
        /// Blocks the calling thread until the async query ends.
        /// </summary>
        public IEnumerable<Prestacion> GetPrestaciones(DateTime? fechaHora = null, int? sedeID = null, int? especialidadID = null, int? agendableID = null, bool useCollate = false) =>
            new PrestacionesRepository(dbContext).GetFilterPrestaciones(sedeID, especialidadID, agendableID, fechaHora, useCollate).GetAwaiter().GetResult();

        /// <summary>Condición: el rol (er.) participa, como Agendable o Especialidad, de alguna agenda abierta con esos filtros.</summary>
        private static string EnAgendas(string participante, bool filtrar, int? sede, int? especialidad, int? agendable) => !filtrar ? ""
            : $" AND er.EntRoleID IN (SELECT v.{participante}ID FROM Agenda{participante} v WHERE v.AgendaID IN (" + SelectAgendas("ID", false, sede, especialidad, agendable) + "))";
    }
}
