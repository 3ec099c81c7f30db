/*
 * Stores and queries appointment agendas. Each agenda belongs to a site, links agendables and
 * specialties through AgendaAgendable and AgendaEspecialidad, and has schedules (Esquema) beneath
 * it. Queries build a WHERE fragment for the Agendas helper, then Completar replaces the
 * placeholder roles with role records fetched in one query per role kind. Insert, Update, Close
 * and Delete each run inside EnTransaccion. Update and Close first check that no active
 * appointment falls outside the new dates. Links are rewritten by deleting and reinserting them,
 * and giving an agenda an end date cuts its schedules back to that date.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Agendas de turnos: una sede, sus agendables y especialidades, y sus esquemas.</summary>
    public class AgendasRepository : TurnosRepositoryBase
    {
        public AgendasRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Agendas del agendable que terminan desde esa fecha, en sedes de las empresas.</summary>
        public IEnumerable<Agenda> GetByAgendable(int agendable, DateTime desde, List<string> empresas = null, bool datosCompletos = false, bool useCollate = false)
        {
            // Keeps agendas that link the agendable and end on or after desde, with a null DateTo
            // counting as open-ended. EnEmpresas adds any restriction for the company list.
            var agendas = Agendas("a.ID IN (SELECT AgendaID FROM AgendaAgendable WHERE AgendableID = @agendable) AND (a.DateTo IS NULL OR a.DateTo >= @desde)"
                + EnEmpresas(empresas, useCollate), new { agendable, desde, empresas });
            Completar(agendas, datosCompletos);
            // Schedules are loaded only with full data, one query per agenda, keeping those still
            // in force from desde.
            if (datosCompletos)
                foreach (var agenda in agendas)
                    agenda.Esquemas = Esquemas("e.AgendaID = @ID AND (e.DateTo IS NULL OR e.DateTo >= @desde)", new { agenda.ID, desde });
            return agendas;
        }

        /// <summary>Sedes, especialidades y agendables de las agendas vigentes desde hoy que cumplen los filtros.</summary>
        public ParticipantesAgenda GetParticipantes(int? sedeID, int? especialidadID, int? agendableID, bool paraWeb, bool datosCompletos, List<string> empresas, bool useCollate = false)
        {
            // hoy is DateTime.Today, so an agenda ending today is still current. paraWeb keeps
            // only agendas with Web set, and each filter is added by FiltrosAgenda only as
            // requested.
            var agendas = Agendas("(a.DateTo IS NULL OR a.DateTo >= @hoy)" + EnEmpresas(empresas, useCollate) + FiltrosAgenda(sedeID, especialidadID, agendableID) + (paraWeb ? " AND a.Web = 1" : ""),
                new { hoy = DateTime.Today, sede = sedeID, especialidad = especialidadID, agendable = agendableID, empresas });
            Completar(agendas, datosCompletos);
            // Removes duplicates by EntRoleID and keeps the first, because several agendas share
            // sites and professionals. For example, two agendas at site 5 yield a single Sede.
            List<T> Distintos<T>(IEnumerable<T> roles) where T : EntityRole => roles.GroupBy(r => r.EntRoleID).Select(g => g.First()).ToList();
            return new ParticipantesAgenda
            {
                Sedes = Distintos(agendas.Select(a => a.Sede)),
                Especialidades = Distintos(agendas.SelectMany(a => a.Especialidades)),
                Agendables = Distintos(agendas.SelectMany(a => a.Agendables)),
            };
        }

        /// <summary>Reemplaza los EntRoleID de sede, agendables y especialidades por sus roles; sin datos completos, sólo el id y la descripción.</summary>
        private void Completar(List<Agenda> agendas, bool datosCompletos)
        {
            // Gathers every referenced EntRoleID of sites, agendables and specialties into one
            // list. Each role lookup below receives the whole list together with its own role.
            var ids = agendas.SelectMany(a => new EntityRole[] { a.Sede }.Concat(a.Agendables).Concat(a.Especialidades)).Select(r => r.EntRoleID).Distinct().ToList();
            // With no references to resolve, nothing is queried and the agendas stay as they are.
            if (ids.Count == 0) return;
            var sedes = RolesPorID<Sede>(Roles.Sede, ids, datosCompletos);
            var agendables = RolesPorID<Agendable>(Roles.Agendable, ids, datosCompletos);
            var especialidades = RolesPorID<Especialidad>(Roles.Especialidad, ids, datosCompletos);
            foreach (var a in agendas)
            {
                // An ID with no matching role keeps its original placeholder instead of becoming
                // null.
                a.Sede = sedes.TryGetValue(a.Sede.EntRoleID, out var sede) ? sede : a.Sede;
                a.Agendables = a.Agendables.Select(r => agendables.TryGetValue(r.EntRoleID, out var x) ? x : r).ToList();
                a.Especialidades = a.Especialidades.Select(r => especialidades.TryGetValue(r.EntRoleID, out var x) ? x : r).ToList();
            }
        }

        private Dictionary<int, T> RolesPorID<T>(Roles role, List<int> ids, bool datosCompletos) where T : EntityRole
        {
            var roles = QueryRole<T>(role, "er.EntRoleID IN @ids", new { ids });
            // In trimmed mode ConsolidatedXml and EntityID are cleared, so they are not sent back
            // to callers.
            if (!datosCompletos)
                roles.ForEach(r => { r.ConsolidatedXml = null; r.EntityID = null; });
            return roles.ToDictionary(r => r.EntRoleID);
        }

        public Agenda Insert(Agenda agenda, string usuario) => EnTransaccion(() =>
        {
            Validar(agenda);
            // SCOPE_IDENTITY returns the ID created by this insert. It is set on agenda before the
            // links and schedules need it.
            agenda.ID = ExecuteScalar<int>("INSERT INTO Agenda (SedeID, DateFrom, DateTo, Web, Usuario) VALUES (@sede, @DateFrom, @DateTo, @Web, @usuario); SELECT CAST(SCOPE_IDENTITY() AS int)",
                new { sede = agenda.Sede.EntRoleID, agenda.DateFrom, agenda.DateTo, agenda.Web, usuario });
            GuardarVinculos(agenda);
            var esquemas = new EsquemaService(dbContext);
            // Each schedule receives the new agenda ID and is added through EsquemaService under
            // the same user. A null list adds none.
            foreach (var esquema in agenda.Esquemas ?? new List<Esquema>())
            {
                esquema.IDAgenda = agenda.ID;
                esquemas.Agregar(esquema, usuario);
            }
            return agenda;
        });

        /// <summary>Cambia la sede, la vigencia, los agendables y las especialidades; los turnos dados deben quedar dentro de la vigencia.</summary>
        public void Update(Agenda agenda, string usuario) => EnTransaccion(() =>
        {
            Validar(agenda);
            GetAgenda(agenda.ID);
            // Runs before the UPDATE, so a rejected date change leaves the agenda untouched. A
            // null DateTo leaves the upper bound open.
            ControlarTurnosFuera(agenda.ID, agenda.DateFrom, agenda.DateTo);
            Execute("UPDATE Agenda SET SedeID = @sede, DateFrom = @DateFrom, DateTo = @DateTo, Web = @Web, Usuario = @usuario, FechaModificacion = GETDATE() WHERE ID = @ID",
                new { sede = agenda.Sede.EntRoleID, agenda.DateFrom, agenda.DateTo, agenda.Web, usuario, agenda.ID });
            // Links are replaced wholesale: existing rows are deleted and the submitted lists are
            // reinserted.
            Execute("DELETE FROM AgendaAgendable WHERE AgendaID = @ID; DELETE FROM AgendaEspecialidad WHERE AgendaID = @ID", new { agenda.ID });
            GuardarVinculos(agenda);
            // Only a set end date trims schedules. Clearing DateTo does not reopen schedules that
            // have already ended.
            if (agenda.DateTo != null) TerminarEsquemas(agenda.ID, agenda.DateTo.Value, usuario);
            return agenda;
        });

        /// <summary>Da de baja la agenda y sus esquemas en esa fecha, si no tiene turnos dados después.</summary>
        public void Close(int id, DateTime fechaBaja, string usuario) => EnTransaccion(() =>
        {
            var agenda = GetAgenda(id);
            // A close date before the start is rejected. Both sides are compared as dates, so
            // closing on the start day is allowed.
            if (fechaBaja.Date < agenda.DateFrom.Date) throw new BusinessException(Textos.FechasIncorrectas);
            ControlarTurnosFuera(id, agenda.DateFrom, fechaBaja);
            // fechaBaja.Date drops the time of day before the value is stored.
            Execute("UPDATE Agenda SET DateTo = @fechaBaja, Usuario = @usuario, FechaModificacion = GETDATE() WHERE ID = @id", new { id, fechaBaja = fechaBaja.Date, usuario });
            // With a close date of 30 June, a schedule starting 1 July is deleted, one running 1
            // January to 31 December gets DateTo 30 June, and one ending 15 June is left alone.
            return TerminarEsquemas(id, fechaBaja, usuario);
        });

        /// <summary>Los esquemas de la agenda terminan, a más tardar, en la fecha de baja; los que empezaban después se borran.</summary>
        private int TerminarEsquemas(int id, DateTime fechaBaja, string usuario) =>
            Execute(@"DELETE FROM Esquema WHERE AgendaID = @id AND DateFrom > @fechaBaja;
 UPDATE Esquema SET DateTo = @fechaBaja, Usuario = @usuario, FechaModificacion = GETDATE() WHERE AgendaID = @id AND (DateTo IS NULL OR DateTo > @fechaBaja)",
                new { id, fechaBaja = fechaBaja.Date, usuario });

        /// <summary>Borra la agenda con sus esquemas y recesos; una agenda con turnos sólo se puede cerrar.</summary>
        public void Delete(int id, string usuario) => EnTransaccion(() =>
        {
            GetAgenda(id);
            // Counts every Cita row of the agenda, while the date check in ControlarTurnosFuera
            // only looks at CitasActivas.
            if (ExecuteScalar<int>("SELECT COUNT(*) FROM Cita WHERE AgendaID = @id", new { id }) > 0)
                throw new BusinessException("La agenda tiene turnos: no se puede eliminar, sólo cerrar.");
            // Child rows go first: recesses, schedules and both link tables, then the Agenda row
            // itself.
            return Execute(@"DELETE FROM Receso WHERE AgendaID = @id; DELETE FROM Esquema WHERE AgendaID = @id; DELETE FROM AgendaAgendable WHERE AgendaID = @id;
 DELETE FROM AgendaEspecialidad WHERE AgendaID = @id; DELETE FROM Agenda WHERE ID = @id", new { id });
        });

        private void Validar(Agenda agenda)
        {
            // A site, at least one agendable and a start date other than the default are required;
            // specialties are optional.
            if (agenda?.Sede == null || agenda.Agendables == null || agenda.Agendables.Count == 0 || agenda.DateFrom == default(DateTime))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            // Dates are compared without time, so an agenda may start and end on the same day.
            if (agenda.DateTo != null && agenda.DateTo.Value.Date < agenda.DateFrom.Date)
                throw new BusinessException(Textos.FechasIncorrectas);
            var especialidades = agenda.Especialidades ?? new List<Especialidad>();
            // Every referenced EntRoleID must exist with its expected role. A null Especialidades
            // list counts as empty.
            if (!Existen(Roles.Sede, new[] { agenda.Sede.EntRoleID }) || !Existen(Roles.Agendable, agenda.Agendables.Select(a => a.EntRoleID))
                || !Existen(Roles.Especialidad, especialidades.Select(e => e.EntRoleID)))
                throw new BusinessException(Textos.ParametrosIncorrectos);
        }

        private bool Existen(Roles role, IEnumerable<int> entRoleIDs)
        {
            // Duplicates are removed so the count matches exactly. For example, [3, 3, 7] becomes
            // two IDs and needs two matching rows. An empty list is valid without a query.
            var ids = entRoleIDs.Distinct().ToList();
            return ids.Count == 0 || ExecuteScalar<int>("SELECT COUNT(*) FROM EntityRole WHERE RoleID = @role AND EntRoleID IN @ids", new { role = (int)role, ids }) == ids.Count;
        }

        private void GuardarVinculos(Agenda agenda)
        {
            // Distinct keeps a repeated ID in the input from inserting the same link twice.
            foreach (var id in agenda.Agendables.Select(a => a.EntRoleID).Distinct())
                Execute("INSERT INTO AgendaAgendable (AgendaID, AgendableID) VALUES (@agenda, @id)", new { agenda = agenda.ID, id });
            foreach (var id in (agenda.Especialidades ?? new List<Especialidad>()).Select(e => e.EntRoleID).Distinct())
                Execute("INSERT INTO AgendaEspecialidad (AgendaID, EspecialidadID) VALUES (@agenda, @id)", new { agenda = agenda.ID, id });
        }

        /// <summary>Los turnos dados deben quedar entre el desde y el hasta de la agenda.</summary>
        private void ControlarTurnosFuera(int id, DateTime desde, DateTime? hasta)
        {
            // A null hasta becomes DateTime.MaxValue, so only appointments before desde count as
            // outside. Both bounds are truncated to their dates.
            int fuera = CitasActivas("c.AgendaID = @id AND (c.Fecha < @desde OR c.Fecha > @hasta)", new { id, desde = desde.Date, hasta = (hasta ?? DateTime.MaxValue).Date }).Count;
            if (fuera > 0)
                throw new BusinessException($"La agenda tiene {fuera} turno(s) dado(s) fuera de las fechas indicadas.");
        }
    }
}
