/*
 * Creates, changes, ends and reassigns weekly agenda schedules (esquemas) and the citas booked on
 * them. Every write first passes Validar, which fits the dates to the agenda's validity and
 * rejects an esquema that overlaps another in any agenda sharing an agendable. Update and delete
 * run through Operar, and insert and reassignment through EnTransaccion. Rules report a refusal by
 * throwing BusinessException with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Esquemas semanales de las agendas y la reasignación de sus turnos a otro agendable.</summary>
    public class EsquemaService : TurnosRepositoryBase
    {
        public EsquemaService(DBContext dbContext) : base(dbContext) { }

        public Esquema Get(int id) => Esquemas("e.ID = @id", new { id }).SingleOrDefault();

        /// <summary>Esquemas de la agenda vigentes entre desde y hasta; los de turnos acordados sólo si se piden.</summary>
        public IEnumerable<Esquema> GetByAgenda(int agenda, DateTime? desde, DateTime? hasta, bool turnoAcordado) =>
            Esquemas("e.AgendaID = @agenda" + (desde != null ? " AND (e.DateTo IS NULL OR e.DateTo >= @desde)" : "") + (hasta != null ? " AND e.DateFrom <= @hasta" : "")
                + (turnoAcordado ? "" : " AND e.TurnoAcordado = 0"), new { agenda, desde, hasta });

        public Resultado<Esquema> InsertEsquema(Esquema esquema, string usuario)
        {
            var resultado = new Resultado<Esquema>();
            // Only a BusinessException becomes an error result; any other exception propagates to
            // the caller.
            try { resultado.setOK(EnTransaccion(() => Agregar(esquema, usuario))); }
            catch (BusinessException ex) { resultado.setError(ex.Message); }
            return resultado;
        }

        internal Esquema Agregar(Esquema esquema, string usuario)
        {
            // Must run before the INSERT: Validar truncates DateFrom and fills a null DateTo from
            // the agenda, and those values are what gets stored.
            Validar(esquema);
            // SCOPE_IDENTITY in the same batch returns the identity just inserted, which is
            // written back into esquema.ID.
            esquema.ID = ExecuteScalar<int>(@"INSERT INTO Esquema (AgendaID, DiaSemana, HoraDesde, HoraHasta, Frecuencia, DateFrom, DateTo, EspacioFisicoID, TurnoAcordado, Usuario)
 VALUES (@IDAgenda, @DiaSemana, @HoraDesde, @HoraHasta, @Frecuencia, @DateFrom, @DateTo, @espacio, @TurnoAcordado, @usuario); SELECT CAST(SCOPE_IDENTITY() AS int)", Parametros(esquema, usuario));
            return esquema;
        }

        /// <summary>Cambia el esquema si no se superpone con otro y los turnos dados desde hoy siguen cayendo en él.</summary>
        public Resultado UpdateEsquema(Esquema esquema, string usuario) => Operar(() =>
        {
            var actual = Get(esquema?.ID ?? 0) ?? throw new BusinessException("El esquema no existe.");
            // The agenda is taken from the stored row, so an update never moves an esquema to
            // another agenda, and Validar checks against that agenda.
            esquema.IDAgenda = actual.IDAgenda;
            Validar(esquema);
            // Only active citas dated today or later are checked; past ones are left alone even if
            // the new days or hours no longer cover them.
            int fuera = CitasActivas("c.EsquemaID = @ID AND c.Fecha >= @hoy", new { esquema.ID, hoy = DateTime.Today }).Count(c => !esquema.Incluye(c.Fecha, c.Hora));
            if (fuera > 0) throw new BusinessException($"Hay {fuera} turno(s) dado(s) que quedarían fuera del esquema.");
            Execute(@"UPDATE Esquema SET DiaSemana = @DiaSemana, HoraDesde = @HoraDesde, HoraHasta = @HoraHasta, Frecuencia = @Frecuencia, DateFrom = @DateFrom, DateTo = @DateTo,
 EspacioFisicoID = @espacio, TurnoAcordado = @TurnoAcordado, Usuario = @usuario, FechaModificacion = GETDATE() WHERE ID = @ID", Parametros(esquema, usuario));
        });

        /// <summary>Sin fecha de baja borra el esquema, si nunca tuvo turnos; con fecha, lo termina ese día si no tiene turnos dados después.</summary>
        public Resultado DeleteEsquema(int id, DateTime? fechaBaja, string usuario) => Operar(() =>
        {
            var esquema = Get(id) ?? throw new BusinessException("El esquema no existe.");
            if (fechaBaja == null)
            {
                // Counts every Cita row of the esquema, not only those CitasActivas returns, so
                // any booking history blocks a hard delete.
                if (ExecuteScalar<int>("SELECT COUNT(*) FROM Cita WHERE EsquemaID = @id", new { id }) > 0)
                    throw new BusinessException("El esquema tiene turnos: se debe dar de baja con una fecha.");
                Execute("DELETE FROM Esquema WHERE ID = @id", new { id });
                return;
            }
            if (fechaBaja.Value.Date < esquema.DateFrom.Date) throw new BusinessException(Textos.FechasIncorrectas);
            // Strictly after: with an end date on the 10th, a cita on the 10th stays and one on
            // the 11th blocks.
            int despues = CitasActivas("c.EsquemaID = @id AND c.Fecha > @fecha", new { id, fecha = fechaBaja.Value.Date }).Count;
            if (despues > 0) throw new BusinessException($"El esquema tiene {despues} turno(s) dado(s) después de la fecha de baja.");
            Execute("UPDATE Esquema SET DateTo = @fecha, Usuario = @usuario, FechaModificacion = GETDATE() WHERE ID = @id", new { id, fecha = fechaBaja.Value.Date, usuario });
        });

        /// <summary>
        /// Pasa los turnos dados de la agenda en esa fecha (y franja horaria) a las agendas que el agendable destino tiene en la misma sede,
        /// en el esquema que cubre cada horario. Sin forzar, no pasa ninguno si alguno no puede pasar; forzando, pasa los que pueden,
        /// como sobreturnos si el horario ya está dado en el destino.
        /// </summary>
        public TurnosReasignadosResultDTO ReasignarEsquema(int agendaOrigenID, int agendableOrigenID, int agendableDestinoID, string fechaEsquemaStr, string usuario,
            bool forzar, string horaDesde = null, string horaHasta = null, string observacion = null) => EnTransaccion(() =>
        {
            var origen = GetAgenda(agendaOrigenID);
            // The source agendable must belong to the source agenda and must differ from the
            // destination.
            if (agendableOrigenID == agendableDestinoID || !origen.Agendables.Any(a => a.EntRoleID == agendableOrigenID))
                throw new BusinessException(Textos.ParametrosIncorrectos);
            // Parsed in es-AR, with the day before the month, so "05/03" is the fifth of March;
            // any time of day is dropped.
            DateTime fecha = DateTime.Parse(fechaEsquemaStr, CultureInfo.GetCultureInfo("es-AR")).Date;
            var desde = string.IsNullOrEmpty(horaDesde) ? (TimeSpan?)null : TimeSpan.Parse(horaDesde, CultureInfo.InvariantCulture);
            var hasta = string.IsNullOrEmpty(horaHasta) ? (TimeSpan?)null : TimeSpan.Parse(horaHasta, CultureInfo.InvariantCulture);
            // Half-open range: with desde 08:00 and hasta 12:00, a cita at 08:00 moves and one at
            // 12:00 does not.
            var citas = CitasActivas("c.AgendaID = @agendaOrigenID AND c.Fecha = @fecha" + (desde != null ? " AND c.Hora >= @desde" : "") + (hasta != null ? " AND c.Hora < @hasta" : ""),
                new { agendaOrigenID, fecha, desde, hasta });
            // Candidate esquemas come from every agenda of the destination agendable in the
            // origin's sede that is valid on that date.
            var esquemas = Esquemas(@"e.AgendaID IN (SELECT a.ID FROM Agenda a JOIN AgendaAgendable aa ON aa.AgendaID = a.ID WHERE aa.AgendableID = @agendableDestinoID AND a.SedeID = @sede
 AND a.DateFrom <= @fecha AND (a.DateTo IS NULL OR a.DateTo >= @fecha))", new { agendableDestinoID, sede = origen.Sede.EntRoleID, fecha });
            var agendasDestino = esquemas.Select(e => e.IDAgenda).Distinct().ToList();
            var ocupadas = agendasDestino.Count == 0 ? new List<Cita>() : CitasActivas("c.AgendaID IN @agendasDestino AND c.Fecha = @fecha", new { agendasDestino, fecha });

            var resultado = new TurnosReasignadosResultDTO();
            var pasan = new List<(Cita cita, Esquema esquema, bool sobreturno)>();
            foreach (var cita in citas)
            {
                // The first esquema whose Incluye accepts the cita's date and hour is used; a slot
                // counts as taken only if that agenda already has an active cita at that exact
                // hour.
                var esquema = esquemas.FirstOrDefault(e => e.Incluye(cita.Fecha, cita.Hora));
                bool ocupada = esquema != null && ocupadas.Any(o => o.AgendaID == esquema.IDAgenda && o.Hora == cita.Hora);
                // A cita with no covering esquema is refused even when forcing. A taken slot is
                // refused only without forcing; with forcing, the cita moves as an overbooking,
                // and it also stays one if it already was.
                if (esquema == null)
                    resultado.NoReasignados.Add(new TurnoNoReasignadoDTO { Cita = cita, Motivo = "El agendable destino no atiende en ese horario." });
                else if (ocupada && !forzar)
                    resultado.NoReasignados.Add(new TurnoNoReasignadoDTO { Cita = cita, Motivo = "El horario ya está dado en la agenda destino." });
                else
                    pasan.Add((cita, esquema, ocupada || cita.Sobreturno));
            }
            // All or nothing without forzar: a single refusal means no UPDATE runs, and
            // NoReasignados lists the refused citas.
            if (resultado.NoReasignados.Count > 0 && !forzar)
            {
                resultado.Mensaje = "No se reasignó ningún turno: hay turnos que no pueden pasar al agendable destino.";
                return resultado;
            }
            foreach (var (cita, esquema, sobreturno) in pasan)
            {
                // COALESCE keeps the existing Observacion when none is given; an empty observacion
                // is sent as null so that it keeps it too.
                Execute(@"UPDATE Cita SET AgendaID = @agenda, EsquemaID = @esquema, Sobreturno = @sobreturno, Usuario = @usuario,
 Observacion = COALESCE(@observacion, Observacion) WHERE ID = @ID",
                    new { agenda = esquema.IDAgenda, esquema = esquema.ID, sobreturno, usuario, observacion = string.IsNullOrEmpty(observacion) ? null : observacion, cita.ID });
                cita.AgendaID = esquema.IDAgenda;
                cita.EsquemaID = esquema.ID;
                cita.Sobreturno = sobreturno;
                resultado.Reasignados.Add(cita);
            }
            // E.g. 5 citas with one refused while forcing gives "Se reasignaron 4 de 5".
            resultado.Mensaje = $"Se reasignaron {pasan.Count} de {citas.Count} turno(s).";
            return resultado;
        });

        private static object Parametros(Esquema e, string usuario) => new
        {
            e.ID, e.IDAgenda, e.DiaSemana, e.HoraDesde, e.HoraHasta, e.Frecuencia, e.DateFrom, e.DateTo, espacio = e.EspacioFisico?.ID, e.TurnoAcordado, usuario
        };

        /// <summary>Datos completos, dentro de la vigencia de la agenda y sin superponerse con otro esquema de sus agendables.</summary>
        private void Validar(Esquema esquema)
        {
            // DiaSemana must be 1 to 7 and Frecuencia positive, and HoraDesde must come before
            // HoraHasta, which must come before midnight.
            if (esquema == null || esquema.DiaSemana < 1 || esquema.DiaSemana > 7 || esquema.Frecuencia <= 0 || esquema.HoraDesde >= esquema.HoraHasta
                || esquema.HoraHasta >= TimeSpan.FromDays(1) || esquema.DateFrom == default(DateTime))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            var agenda = GetAgenda(esquema.IDAgenda);
            esquema.DateFrom = esquema.DateFrom.Date;
            // A null DateTo takes the agenda's end, and stays null when the agenda has none.
            esquema.DateTo = esquema.DateTo?.Date ?? agenda.DateTo?.Date;
            // Comparisons with a null DateTo are false, so an open-ended esquema passes, which can
            // only happen when the agenda is open-ended too.
            if (esquema.DateFrom < agenda.DateFrom.Date || esquema.DateTo < esquema.DateFrom || (agenda.DateTo != null && esquema.DateTo > agenda.DateTo.Value.Date))
                throw new BusinessException("Las fechas del esquema deben estar dentro de la vigencia de la agenda.");
            // Strict comparisons mean 08:00–12:00 and 12:00–14:00 on the same weekday do not
            // clash. The search covers every agenda sharing an agendable with this one, itself
            // included, and skips this esquema's own ID.
            var otro = Esquemas(@"e.ID <> @ID AND e.DiaSemana = @DiaSemana AND e.HoraDesde < @HoraHasta AND e.HoraHasta > @HoraDesde
 AND (e.DateTo IS NULL OR e.DateTo >= @DateFrom)" + (esquema.DateTo != null ? " AND e.DateFrom <= @DateTo" : "") + @"
 AND e.AgendaID IN (SELECT AgendaID FROM AgendaAgendable WHERE AgendableID IN (SELECT AgendableID FROM AgendaAgendable WHERE AgendaID = @IDAgenda))", Parametros(esquema, null)).FirstOrDefault();
            if (otro != null)
                throw new BusinessException($"El esquema se superpone con el esquema {otro.ID} de la agenda {otro.IDAgenda} ({otro.HoraDesde:hh\\:mm} a {otro.HoraHasta:hh\\:mm}).");
        }
    }
}
