/*
 * Manages recesos, which are per-agenda spans of days and hours without turnos, and reports the
 * active citas they overlap. InsertReceso checks the receso with Valido and resolves its target
 * agendas through AgendasDelReceso: one agenda, or with aplicaTodas the current agendas of its
 * agendables. It then inserts one receso per agenda inside EnTransaccion and counts the affected
 * citas with Afectadas, returning a warning rather than failing. GetCitasByAgendas runs the same
 * check and lookup without writing. Observaciones are stored and returned only when
 * RecesoConfig.IncluirObservacion is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Recesos de las agendas: días y horario sin turnos; con aplicaTodas, en todas las agendas vigentes de sus agendables.</summary>
    public class RecesosRepository : TurnosRepositoryBase
    {
        public RecesosRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Returns recesos overlapping the range: those ending on or after desde and starting on or
        /// before hasta, so a receso from day 8 to 12 matches desde 5, hasta 10. Columns from m.Id
        /// onward map to Motivo, and a null especialidad reads as 0.
        /// </summary>
        public IEnumerable<Receso> GetRecesosByAgenda(int agendaID, DateTime? desde, DateTime? hasta) =>
            dbContext.Connection.Query<Receso, Motivo, Receso>(
                @"SELECT r.IDReceso, r.AgendaID, r.IDSede, r.IDProfesional, COALESCE(r.IDEspecialidad, 0) AS IDEspecialidad, r.FechaDesde, r.FechaHasta, r.HoraDesde, r.HoraHasta,
 r.Observacion, m.Id, m.Descripcion FROM Receso r LEFT JOIN Motivo m ON m.Id = r.MotivoID WHERE r.AgendaID = @agendaID"
                + (desde != null ? " AND r.FechaHasta >= @desde" : "") + (hasta != null ? " AND r.FechaDesde <= @hasta" : "") + " ORDER BY r.FechaDesde, r.HoraDesde",
                (r, m) => { r.Motivo = m; if (!RecesoConfig.IncluirObservacion) r.Observacion = null; return r; },
                new { agendaID, desde = desde?.Date, hasta = hasta?.Date }, dbContext.Transaction, splitOn: "Id").ToList();

        /// <summary>Turnos dados que el receso dejaría sin atención.</summary>
        public Resultado<IEnumerable<Cita>> GetCitasByAgendas(int agendaID, Receso receso, bool aplicaTodas)
        {
            var resultado = new Resultado<IEnumerable<Cita>>();
            if (!Valido(receso)) resultado.setError(Textos.FechasIncorrectas);
            else resultado.setOK(Afectadas(AgendasDelReceso(agendaID, receso, aplicaTodas, null), receso));
            return resultado;
        }

        /// <summary>Guarda el receso en la agenda (o en todas las de sus agendables en sedes de las empresas) y avisa los turnos dados que quedan en él.</summary>
        public Resultado<IEnumerable<Receso>> InsertReceso(int agendaID, Receso receso, bool aplicaTodas, List<string> empresas, string usuario)
        {
            var resultado = new Resultado<IEnumerable<Receso>>();
            if (!Valido(receso))
            {
                resultado.setError(Textos.FechasIncorrectas);
                return resultado;
            }
            var agendas = AgendasDelReceso(agendaID, receso, aplicaTodas, empresas);
            // ToList runs the lazy Select inside EnTransaccion, so every insert happens within
            // that call.
            var recesos = EnTransaccion(() => agendas.Select(agenda =>
            {
                // Each copy takes its sede and its first agendable (0 if none) from the target
                // agenda, not from the receso passed in.
                var nuevo = new Receso
                {
                    AgendaID = agenda.ID, IDSede = agenda.Sede.EntRoleID, IDProfesional = agenda.Agendables.FirstOrDefault()?.EntRoleID ?? 0, IDEspecialidad = receso.IDEspecialidad,
                    FechaDesde = receso.FechaDesde.Date, FechaHasta = receso.FechaHasta.Date, HoraDesde = receso.HoraDesde, HoraHasta = receso.HoraHasta, Motivo = receso.Motivo,
                    Observacion = RecesoConfig.IncluirObservacion ? receso.Observacion : null,
                };
                // SCOPE_IDENTITY returns the identity created by this insert.
                nuevo.IDReceso = ExecuteScalar<int>(@"INSERT INTO Receso (AgendaID, IDSede, IDProfesional, IDEspecialidad, FechaDesde, FechaHasta, HoraDesde, HoraHasta, MotivoID, Observacion, Usuario)
 VALUES (@AgendaID, @IDSede, @IDProfesional, @especialidad, @FechaDesde, @FechaHasta, @HoraDesde, @HoraHasta, @motivo, @Observacion, @usuario); SELECT CAST(SCOPE_IDENTITY() AS int)",
                    Parametros(nuevo, usuario));
                return nuevo;
            }).ToList());
            var afectadas = Afectadas(agendas, receso);
            // The receso is kept even when turnos fall inside it; 3 affected citas give a warning
            // with count 3.
            if (afectadas.Count > 0) resultado.setOKConAvisos($"Hay {afectadas.Count} turno(s) dado(s) en el período del receso.");
            else resultado.setOK();
            resultado.contenido = recesos;
            return resultado;
        }

        public Resultado UpdateReceso(Receso receso, string usuario)
        {
            if (!Valido(receso)) return Error(Textos.FechasIncorrectas);
            // AgendaID, sede and profesional are not changed; FechaModificacion takes the database
            // server's time.
            int filas = Execute(@"UPDATE Receso SET IDEspecialidad = @especialidad, FechaDesde = @FechaDesde, FechaHasta = @FechaHasta, HoraDesde = @HoraDesde, HoraHasta = @HoraHasta,
 MotivoID = @motivo, Observacion = @Observacion, Usuario = @usuario, FechaModificacion = GETDATE() WHERE IDReceso = @IDReceso", Parametros(receso, usuario));
            return filas == 0 ? Error("El receso no existe.") : Ok();
        }

        public Resultado DeleteReceso(int recesoID, string usuario) =>
            Execute("DELETE FROM Receso WHERE IDReceso = @recesoID", new { recesoID }) == 0 ? Error("El receso no existe.") : Ok();

        /// <summary>
        /// Requires a set FechaDesde, a start date not after the end date, and HoraDesde &lt;
        /// HoraHasta &lt; 24h: 09:00–13:00 passes, 13:00–13:00 fails.
        /// </summary>
        private static bool Valido(Receso r) =>
            r != null && r.FechaDesde != default(DateTime) && r.FechaDesde.Date <= r.FechaHasta.Date && r.HoraDesde < r.HoraHasta && r.HoraHasta < TimeSpan.FromDays(1);

        /// <summary>
        /// Especialidad 0 is stored as NULL, the inverse of the COALESCE used on read; dates lose
        /// their time part.
        /// </summary>
        private static object Parametros(Receso r, string usuario) => new
        {
            r.IDReceso, r.AgendaID, r.IDSede, r.IDProfesional, especialidad = r.IDEspecialidad == 0 ? (int?)null : r.IDEspecialidad, FechaDesde = r.FechaDesde.Date,
            FechaHasta = r.FechaHasta.Date, r.HoraDesde, r.HoraHasta, motivo = r.Motivo?.Id, Observacion = RecesoConfig.IncluirObservacion ? r.Observacion : null, usuario
        };

        /// <summary>La agenda o, con aplicaTodas, las agendas de sus agendables vigentes en el período del receso y en sedes de las empresas.</summary>
        private List<Agenda> AgendasDelReceso(int agendaID, Receso receso, bool aplicaTodas, List<string> empresas)
        {
            var agenda = GetAgenda(agendaID);
            if (!aplicaTodas) return new List<Agenda> { agenda };
            var agendables = agenda.Agendables.Select(a => a.EntRoleID).ToList();
            // AND binds tighter than OR, so the given agenda is always selected. Other agendas of
            // its agendables must overlap the receso's dates (DateFrom on or before hasta, DateTo
            // null or on or after desde) and meet whatever EnEmpresas appends.
            return Agendas(@"(a.ID = @agendaID OR a.ID IN (SELECT AgendaID FROM AgendaAgendable WHERE AgendableID IN @agendables) AND a.DateFrom <= @hasta AND (a.DateTo IS NULL OR a.DateTo >= @desde)"
                + EnEmpresas(empresas, false) + ")", new { agendaID, agendables, desde = receso.FechaDesde.Date, hasta = receso.FechaHasta.Date, empresas });
        }

        /// <summary>
        /// Dates are inclusive but hours are half-open: for 09:00–12:00, a cita at 11:30 is
        /// affected and one at 12:00 is not.
        /// </summary>
        private List<Cita> Afectadas(List<Agenda> agendas, Receso r) =>
            CitasActivas("c.AgendaID IN @agendas AND c.Fecha >= @desde AND c.Fecha <= @hasta AND c.Hora >= @HoraDesde AND c.Hora < @HoraHasta",
                new { agendas = agendas.Select(a => a.ID).ToList(), desde = r.FechaDesde.Date, hasta = r.FechaHasta.Date, r.HoraDesde, r.HoraHasta });
    }
}
