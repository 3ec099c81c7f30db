/*
 * Reads and writes citas and their related rows (CitaPrestacion, CitaMensaje, DWCitas) with Dapper
 * SQL. GetCitasFiltered, GetCount and GetGroupedCount build their queries the same way: Filtro
 * turns a CriterioBuscaCitasDTO into a WHERE clause over alias c, and Parametros binds the
 * matching values, so the list, the count and the per-sede totals see the same rows. Completar
 * then attaches agenda, prácticas, messages and patients to the loaded citas with one batched
 * query for each kind. Writing methods first call the internal Get, which throws BusinessException
 * when the cita does not exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Citas con su agenda, prácticas, seguimiento y paciente; la cobertura de cada una está en su fila de DWCitas.</summary>
    public partial class CitasRepository : TurnosRepositoryBase
    {
        public CitasRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>Las citas que cumplen el criterio, con los datos que pide; con includesNavProps, también su esquema completo.</summary>
        public IEnumerable<Cita> GetCitasFiltered(CriterioBuscaCitasDTO criterio, bool includesNavProps = false, bool useCollate = false)
        {
            // Sorts by date and hour, both descending when orderDescending is set, with c.ID
            // ascending as the last tie-breaker so pages stay stable. Paging is added only when
            // start >= 0 and limit > 0; for example, start 20 and limit 10 return rows 21 to 30.
            string orden = "c.Fecha" + (criterio.orderDescending ? " DESC" : "") + ", c.Hora" + (criterio.orderDescending ? " DESC" : "") + ", c.ID"
                + (criterio.start >= 0 && criterio.limit > 0 ? " OFFSET @start ROWS FETCH NEXT @limit ROWS ONLY" : "");
            var citas = Citas(Filtro(criterio, useCollate), Parametros(criterio), orden);
            Completar(citas, criterio.TraerDatos);
            if (includesNavProps && citas.Count > 0)
            {
                // Loads every referenced schema in one query. A null EsquemaID is looked up as 0,
                // and a cita whose schema is not found gets Esquema = null.
                var esquemas = Esquemas("e.ID IN @ids", new { ids = citas.Select(c => c.EsquemaID ?? 0).Distinct().ToList() }).ToDictionary(e => e.ID);
                citas.ForEach(c => c.Esquema = esquemas.TryGetValue(c.EsquemaID ?? 0, out var e) ? e : null);
            }
            return citas;
        }

        /// <summary>
        /// Same filter and parameters as GetCitasFiltered but without paging, so it gives the total
        /// behind a paged list.
        /// </summary>
        public int GetCount(CriterioBuscaCitasDTO criterio) =>
            ExecuteScalar<int>("SELECT COUNT(*) FROM Cita c WHERE " + Filtro(criterio, false), Parametros(criterio));

        /// <summary>Cuántas citas que cumplen el criterio hay en cada sede, de la que más tiene a la que menos.</summary>
        public async Task<IEnumerable<CitasAgrupadas>> GetGroupedCount(CriterioBuscaCitasDTO criterio, AgruparCitas agrupar)
        {
            // The inner join to Agenda drops citas whose agenda row is missing; each group holds a
            // sede id and its count.
            var grupos = (await dbContext.Connection.QueryAsync<CitasAgrupadas>("SELECT a.SedeID AS IdSede, COUNT(*) AS Cantidad FROM Cita c JOIN Agenda a ON a.ID = c.AgendaID WHERE "
                + Filtro(criterio, false) + " GROUP BY a.SedeID", Parametros(criterio), dbContext.Transaction).ConfigureAwait(false)).ToList();
            var sedes = new SedeRepository(dbContext);
            grupos.ForEach(g => g.DescripSede = sedes.Get(g.IdSede)?.Description);
            return grupos.OrderByDescending(g => g.Cantidad);
        }

        /// <summary>Borra la cita, que debe ser una reserva sin confirmar, con sus prácticas y cobertura.</summary>
        public void EliminarReserva(int idCita)
        {
            // Get throws when the cita does not exist; only estado "R" may be deleted here.
            if (Get(idCita).Estado != "R") throw new BusinessException("La cita no es una reserva.");
            Execute("DELETE FROM CitaPrestacion WHERE IDCita = @idCita; DELETE FROM DWCitas WHERE IDCita = @idCita; DELETE FROM Cita WHERE ID = @idCita", new { idCita });
        }

        /// <summary>Agrega el texto, en otra línea, a la observación de la cita.</summary>
        public void ModificaObservacion(int idCita, string observacion)
        {
            string actual = Get(idCita).Observacion;
            // Appends on a new line: existing "A" plus "B" gives "A", NewLine, "B". A null or
            // empty observation is simply replaced by the new text.
            ReemplazaObservacion(idCita, string.IsNullOrEmpty(actual) ? observacion : actual + Environment.NewLine + observacion);
        }

        public void ReemplazaObservacion(int idCita, string observaciones)
        {
            if (Execute("UPDATE Cita SET Observacion = @observaciones WHERE ID = @idCita", new { idCita, observaciones }) == 0)
                throw new BusinessException(Textos.CitaNoEncontrada);
        }

        public async Task InsertSeguimiento(int idCita, MensajeCita mensaje)
        {
            // A null message object or blank text is rejected before any query runs.
            if (string.IsNullOrWhiteSpace(mensaje?.Mensaje)) throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            // Throws if the cita does not exist, before the message is inserted.
            Get(idCita);
            mensaje.IDCita = idCita;
            // An unset date (the DateTime default) becomes the current local time.
            mensaje.Fecha = mensaje.Fecha == default(DateTime) ? DateTime.Now : mensaje.Fecha;
            // OUTPUT INSERTED.ID returns the new identity, which is written back onto the message.
            mensaje.ID = await dbContext.Connection.ExecuteScalarAsync<int>("INSERT INTO CitaMensaje (IDCita, Fecha, Usuario, Mensaje) OUTPUT INSERTED.ID VALUES (@IDCita, @Fecha, @Usuario, @Mensaje)",
                mensaje, dbContext.Transaction).ConfigureAwait(false);
        }

        /// <summary>Reemplaza las prácticas de la cita.</summary>
        public void UpdatePrestacion(PrestacionesCitaDTO prestaciones)
        {
            // A null DTO is looked up as id 0 here rather than dereferenced.
            Get(prestaciones?.IdCita ?? 0);
            GuardarPrestaciones(prestaciones.IdCita, prestaciones.Prestaciones);
        }

        /// <summary>
        /// The lookup indexer yields an empty sequence for a cita without prácticas, so the list is
        /// empty, never null.
        /// </summary>
        public PrestacionesCitaDTO GetPrestacionesByCitaId(int idCita) =>
            new PrestacionesCitaDTO { IdCita = Get(idCita).ID, Prestaciones = PrestacionesDe(new List<int> { idCita })[idCita].ToList<CitaPrestacion>() };

        internal Cita Get(int idCita) => Citas("c.ID = @idCita", new { idCita }).SingleOrDefault() ?? throw new BusinessException(Textos.CitaNoEncontrada);

        /// <summary>Guarda la cita nueva (con la fecha del estado de ahora) y sus prácticas; le asigna el ID.</summary>
        internal void Insert(Cita cita)
        {
            cita.FechaHora_Estado = DateTime.Now;
            cita.ID = ExecuteScalar<int>(@"INSERT INTO Cita (AgendaID, EsquemaID, Fecha, Hora, PacienteID, Estado, FechaHora_Estado, Sobreturno, TurnoAcordado, Observacion, Usuario, Origen,
 CodigoExcepcion, FueraRango, IdSesion) OUTPUT INSERTED.ID VALUES (@AgendaID, @EsquemaID, @Fecha, @Hora, @PacienteID, @Estado, @FechaHora_Estado, @Sobreturno, @TurnoAcordado, @Observacion,
 @Usuario, @Origen, @CodigoExcepcion, @FueraRango, @IdSesion)", cita);
            // Prácticas are saved only when the list has items, because GuardarPrestaciones
            // rejects a null list.
            if (cita.Prestaciones?.Count > 0) GuardarPrestaciones(cita.ID, cita.Prestaciones);
        }

        internal void GuardarPrestaciones(int idCita, List<CitaPrestacion> prestaciones)
        {
            // Validates before deleting anything. A null list, or any item without
            // Prestacion.EntityID, throws and leaves the current rows intact. An empty list passes
            // and clears all prácticas of the cita.
            if (prestaciones?.Any(p => string.IsNullOrEmpty(p.Prestacion?.EntityID)) ?? true) throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            Execute("DELETE FROM CitaPrestacion WHERE IDCita = @idCita", new { idCita });
            // One INSERT per item. Cantidad is raised to at least 1, so 0 or -2 are stored as 1,
            // while 3 stays 3.
            foreach (var p in prestaciones)
                Execute("INSERT INTO CitaPrestacion (IDCita, PrestacionID, Cantidad, NroAfiliado) VALUES (@idCita, @id, @cantidad, @NroAfiliado)",
                    new { idCita, id = p.Prestacion.EntityID, cantidad = Math.Max(1, p.Cantidad), p.NroAfiliado });
        }

        /// <summary>Completa las citas con su agenda (si no la tienen), prácticas, seguimiento y paciente (con sus datos, si se piden).</summary>
        internal void Completar(List<Cita> citas, TraerDatos traer)
        {
            if (citas.Count == 0) return;
            var ids = citas.Select(c => c.ID).ToList();
            var agendas = Agendas("a.ID IN @ids", new { ids = citas.Select(c => c.AgendaID).Distinct().ToList() }).ToDictionary(a => a.ID);
            var prestaciones = PrestacionesDe(ids);
            // Messages are ordered by date, then ID, and the lookup keeps that order within each
            // cita.
            var mensajes = Query<MensajeCita>("SELECT ID, IDCita, Fecha, Usuario, Mensaje FROM CitaMensaje WHERE IDCita IN @ids ORDER BY Fecha, ID", new { ids }).ToLookup(m => m.IDCita);
            var pacientes = Pacientes(citas.Where(c => c.PacienteID != null).Select(c => c.PacienteID.Value).Distinct().ToList(), traer);
            foreach (var c in citas)
            {
                c.Agenda = c.Agenda ?? (agendas.TryGetValue(c.AgendaID, out var agenda) ? agenda : null);
                c.Prestaciones = prestaciones[c.ID].ToList<CitaPrestacion>();
                // Unlike prácticas, a cita with no messages gets null rather than an empty list.
                c.Mensajeria = mensajes.Contains(c.ID) ? mensajes[c.ID].ToList() : null;
                // When patient data was not requested or not found, the cita still gets a
                // placeholder Paciente holding only EntRoleID.
                if (c.PacienteID != null)
                    c.Pacientes = new List<Paciente> { pacientes.TryGetValue(c.PacienteID.Value, out var p) ? p : new Paciente { EntRoleID = c.PacienteID.Value } };
            }
        }

        /// <summary>
        /// The multi-mapping splits at EntityID: that column and the ones after it become the
        /// Prestacion. EntityID comes from cp.PrestacionID, so it is set even when the LEFT JOIN
        /// finds no Prestacion, leaving Code and Description null. Rows are grouped by IDCita in
        /// cp.ID order.
        /// </summary>
        private ILookup<int, PrestacionDeCita> PrestacionesDe(List<int> ids) =>
            dbContext.Connection.Query<PrestacionDeCita, Prestacion, PrestacionDeCita>(@"SELECT cp.IDCita, cp.ID, cp.Cantidad, cp.NroAfiliado, cp.PrestacionID AS EntityID, p.Code, p.Description
 FROM CitaPrestacion cp LEFT JOIN Prestacion p ON p.EntityID = cp.PrestacionID WHERE cp.IDCita IN @ids ORDER BY cp.ID",
                (cp, p) => { cp.Prestacion = p; return cp; }, new { ids }, dbContext.Transaction, splitOn: "EntityID").ToLookup(p => p.IDCita);

        /// <summary>Los pacientes con sus datos personales; con DatosPaciente, también la cobertura registrada en su última cita que la tiene.</summary>
        private Dictionary<int, Paciente> Pacientes(List<int> ids, TraerDatos traer)
        {
            // Returns empty when there are no ids or when neither DatosPersonales nor
            // DatosPaciente is requested; Completar then falls back to placeholders.
            if (ids.Count == 0 || (traer & (TraerDatos.DatosPersonales | TraerDatos.DatosPaciente)) == 0) return new Dictionary<int, Paciente>();
            var pacientes = QueryRoles<Paciente>("WHERE er.EntRoleID IN @ids", new { ids }).ToDictionary(p => p.EntRoleID);
            // Rows come newest first, and a patient only takes a coverage while it has none. Each
            // patient therefore ends with the coverage of their latest cita that has IDClient set,
            // unless QueryRoles already filled Coberturas.
            if (traer.HasFlag(TraerDatos.DatosPaciente))
                foreach (var cobertura in Query<CoberturaDeCita>(@"SELECT c.PacienteID, cob.EntRoleID AS FinanciadorID, pl.EntRoleID AS PlanID, d.NroAfiliado FROM DWCitas d JOIN Cita c ON c.ID = d.IDCita
 LEFT JOIN EntityRole cob ON cob.EntityID = d.IDClient AND cob.RoleID = @cobertura LEFT JOIN EntityRole pl ON pl.EntityID = d.IDPlan AND pl.RoleID = @plan
 WHERE c.PacienteID IN @ids AND d.IDClient IS NOT NULL ORDER BY c.Fecha DESC, c.ID DESC", new { ids, cobertura = (int)Roles.Cobertura, plan = (int)Roles.Plan }))
                    if (pacientes.TryGetValue(cobertura.PacienteID, out var p) && !(p.Coberturas?.Count > 0))
                        p.Coberturas = new List<CoberturaPaciente> { cobertura };
            return pacientes;
        }

        private static string Filtro(CriterioBuscaCitasDTO c, bool useCollate)
        {
            // Starting from "1 = 1" lets every condition be joined with AND and keeps the clause
            // valid when no condition applies.
            var w = new List<string> { "1 = 1" };
            if (c.idCita > 0) w.Add("c.ID = @idCita");
            if (c.idPaciente != null) w.Add("c.PacienteID = @idPaciente");
            if (c.idAgendable != null) w.Add("c.AgendaID IN (SELECT AgendaID FROM AgendaAgendable WHERE AgendableID = @idAgendable)");
            if (c.idEspecialidad != null) w.Add("c.AgendaID IN (SELECT AgendaID FROM AgendaEspecialidad WHERE EspecialidadID = @idEspecialidad)");
            if (c.idSede != null) w.Add("c.AgendaID IN (SELECT ID FROM Agenda WHERE SedeID = @idSede)");
            if (c.Sedes?.Count > 0) w.Add("c.AgendaID IN (SELECT ID FROM Agenda WHERE SedeID IN @Sedes)");
            // With a time part, e.g. desde on day D at 14:30, this matches citas on D from 14:30
            // on plus every later day; a midnight value keeps all of D.
            if (c.desde != null) w.Add("c.Fecha >= @desdeDia" + (c.desde.Value.TimeOfDay == TimeSpan.Zero ? "" : " AND (c.Fecha > @desdeDia OR c.Hora >= @desdeHora)"));
            // Mirror of desde: hasta on D at 10:00 keeps citas on D up to and including 10:00;
            // midnight keeps the whole of D.
            if (c.hasta != null) w.Add("c.Fecha <= @hastaDia" + (c.hasta.Value.TimeOfDay == TimeSpan.Zero ? "" : " AND (c.Fecha < @hastaDia OR c.Hora <= @hastaHora)"));
            // Unless history is requested, citas before today are excluded on top of any desde
            // bound.
            if (!c.incluirHistorialCitas) w.Add("c.Fecha >= @hoy");
            if (c.fechaHora != null) w.Add("c.Fecha = @dia" + (c.fechaHora.Value.TimeOfDay == TimeSpan.Zero ? "" : " AND c.Hora = @hora"));
            if (c.estados?.Count > 0) w.Add("c.Estado IN @estados");
            // NOT IN is never true for a NULL estado in SQL, so those rows are kept explicitly.
            if (c.excluirEstadosCita?.Count > 0) w.Add("(c.Estado IS NULL OR c.Estado NOT IN @excluirEstadosCita)");
            // Cobertura and plan are matched on the cita's DWCitas row; with useCollate, Collate's
            // text precedes each comparison.
            if (c.Cobertura != null || c.Plan != null)
                w.Add("c.ID IN (SELECT IDCita FROM DWCitas WHERE 1 = 1" + (c.Cobertura != null ? " AND IDClient" + Collate(useCollate) + " = @Cobertura" : "")
                    + (c.Plan != null ? " AND IDPlan" + Collate(useCollate) + " = @Plan" : "") + ")");
            // Any non-null FueraRango value restricts the result to citas stored with FueraRango =
            // 1.
            if (c.FueraRango != null) w.Add("c.FueraRango = 1");
            return string.Join(" AND ", w);
        }

        private static DynamicParameters Parametros(CriterioBuscaCitasDTO c)
        {
            // The criterion's own members supply @idCita, @estados, @Sedes, @Cobertura, @start,
            // @limit and the rest. The added values split dates from times for Filtro's range
            // tests, and @hoy is the local current date.
            var p = new DynamicParameters(c);
            p.AddDynamicParams(new { desdeDia = c.desde?.Date, hastaDia = c.hasta?.Date, desdeHora = c.desde?.TimeOfDay, hastaHora = c.hasta?.TimeOfDay, hoy = DateTime.Today, dia = c.fechaHora?.Date, hora = c.fechaHora?.TimeOfDay });
            return p;
        }

        private class PrestacionDeCita : CitaPrestacion
        {
            public int IDCita { get; set; }
        }

        private class CoberturaDeCita : CoberturaPaciente
        {
            public int PacienteID { get; set; }
        }
    }
}
