/*
 * Stores shift rules in the Regla table and keeps earlier versions of each rule in ReglaHistorico.
 * The column list is built once from Datos, so inserts, updates, history copies and reads always
 * name the same columns. Guardar checks the required fields and then, inside one transaction,
 * either inserts the rule or copies the stored row to history and updates it, and finally reads
 * the row back. Delete is a soft delete: it clears Activa and goes through Guardar with history
 * always on. SearchABM pages filtered rules, and GetAplicables picks the rules that apply on a
 * day, passing 0 for an empty list so its IN lists are never empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Reglas de turnos; cada cambio puede guardar la versión anterior en ReglaHistorico.</summary>
    public class ReglasRepository : TurnosRepositoryBase
    {
        /// <summary>
        /// Each name is both a Regla property and a column, and it is used as a Dapper parameter
        /// name. The INSERT columns and VALUES are both generated from this array, so they stay
        /// aligned. A name added here joins the insert, update, history copy and every select.
        /// </summary>
        private static readonly string[] Datos = { "Schema", "Descripcion", "Mensaje", "Parametros", "EfectorID", "EspecialidadID", "SedeID", "FechaDesde", "FechaHasta", "Bloqueante", "Activa", "ProcesoExterno", "Usuario" };
        /// <summary>
        /// Gives "[Schema], Descripcion, ..., Usuario, FechaModificacion". FechaModificacion is
        /// never bound from the object, because the SQL always sets it with GETDATE().
        /// </summary>
        private static readonly string Columnas = string.Join(", ", Datos.Select(Columna)) + ", FechaModificacion";

        /// <summary>
        /// Only Schema is bracketed, so SQL Server reads it as a column name and not as the
        /// keyword.
        /// </summary>
        private static string Columna(string propiedad) => propiedad == "Schema" ? "[Schema]" : propiedad;

        public ReglasRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Returns null when no row has that ID.
        /// </summary>
        public Regla Get(int id) => Buscar("ID = @id", new { id }).SingleOrDefault();

        /// <summary>Versiones anteriores de la regla, de la más nueva a la más vieja.</summary>
        public IEnumerable<Regla> GetHistoricos(int id) =>
            Query<Regla>("SELECT ReglaID AS ID, " + Columnas + " FROM ReglaHistorico WHERE ReglaID = @id ORDER BY IDHistorico DESC", new { id });

        /// <summary>Da de baja la regla, guardando la versión anterior.</summary>
        public void Delete(int id, string usuario)
        {
            var regla = Get(id) ?? throw new BusinessException("La regla no existe.");
            regla.Activa = false;
            regla.Usuario = usuario;
            // Keeps the stored ProcesoExterno value and always writes a history row before the
            // change.
            Guardar(regla, regla.ProcesoExterno, true);
        }

        /// <summary>Crea la regla (sin ID) o la cambia, guardando antes la versión anterior si se pide.</summary>
        public Regla Guardar(Regla regla, bool procesoExterno, bool guardarHistorico)
        {
            // A FechaDesde equal to default(DateTime) counts as missing.
            if (string.IsNullOrWhiteSpace(regla.Schema) || regla.FechaDesde == default(DateTime))
                throw new BusinessException(Textos.FaltanCompletarDatosObligatorios);
            // Compares dates only, so an end later on the same day is accepted: FechaDesde at
            // 15:00 and FechaHasta at 08:00 on the same day both pass.
            if (regla.FechaHasta != null && regla.FechaHasta.Value.Date < regla.FechaDesde.Date)
                throw new BusinessException(Textos.FechasIncorrectas);
            // The argument overrides whatever value the caller put on the rule.
            regla.ProcesoExterno = procesoExterno;
            return EnTransaccion(() =>
            {
                // ID 0 means a new rule; SCOPE_IDENTITY in the same batch returns the identity
                // created by this insert.
                if (regla.ID == 0)
                    regla.ID = ExecuteScalar<int>($"INSERT INTO Regla ({Columnas}) VALUES ({string.Join(", ", Datos.Select(d => "@" + d))}, GETDATE()); SELECT CAST(SCOPE_IDENTITY() AS int)", regla);
                else
                {
                    // Without this check, the history copy and the UPDATE would quietly touch no
                    // rows for an unknown ID.
                    if (Get(regla.ID) == null) throw new BusinessException("La regla no existe.");
                    // The copy reads the row still in Regla and runs before the UPDATE, so it
                    // keeps the version being replaced.
                    if (guardarHistorico)
                        Execute($"INSERT INTO ReglaHistorico (ReglaID, {Columnas}) SELECT ID, {Columnas} FROM Regla WHERE ID = @ID", regla);
                    Execute($"UPDATE Regla SET {string.Join(", ", Datos.Select(d => Columna(d) + " = @" + d))}, FechaModificacion = GETDATE() WHERE ID = @ID", regla);
                }
                // Reading the row back gives the caller the stored values, including the new
                // FechaModificacion.
                return Get(regla.ID);
            });
        }

        /// <summary>Reglas de los efectores, especialidades y sedes dadas, vigentes en algún día del período, con el texto en el mensaje o la descripción; paginadas y ordenadas por cualquier dato.</summary>
        public PagedList<Regla> SearchABM(List<int> efectores, List<int> especialidades, List<int> sedes, DateTime? fechaDesde, DateTime? fechaHasta, bool incluirInactivas,
            string schema, int? start, int? limit, string sort, string dir, string mensajeDescrip)
        {
            // "1 = 1" lets every optional filter be joined with AND, even when none is set.
            var where = new List<string> { "1 = 1" };
            if (efectores != null) where.Add("EfectorID IN @efectores");
            if (especialidades != null) where.Add("EspecialidadID IN @especialidades");
            if (sedes != null) where.Add("SedeID IN @sedes");
            // Together with the next filter, this keeps rules that overlap the period. With a
            // period from 1 to 31 March, a rule from 15 Feb to 5 Mar is kept, and one starting 1
            // April is dropped.
            if (fechaDesde != null) where.Add("(FechaHasta IS NULL OR FechaHasta >= @fechaDesde)");
            if (fechaHasta != null) where.Add("FechaDesde <= @fechaHasta");
            // Leaving out inactive rules also drops expired ones, whose FechaHasta is before
            // today.
            if (!incluirInactivas) where.Add("Activa = 1 AND (FechaHasta IS NULL OR FechaHasta >= @hoy)");
            if (!string.IsNullOrEmpty(schema)) where.Add("[Schema] = @schema");
            if (!string.IsNullOrEmpty(mensajeDescrip)) where.Add("(Mensaje LIKE @texto OR Descripcion LIKE @texto)");
            // The LIKE pattern is always built but is only used when the text filter was added.
            var param = new { efectores, especialidades, sedes, fechaDesde, fechaHasta, hoy = DateTime.Today, schema, texto = "%" + mensajeDescrip + "%", start = start ?? 0, limit };
            string condicion = string.Join(" AND ", where);
            // Matches sort to a Regla property ignoring case. Only names in Datos, ID or
            // FechaModificacion reach the ORDER BY text, and anything else falls back to ID. For
            // example, sort "fechadesde" with dir "desc" gives "FechaDesde DESC".
            var orden = typeof(Regla).GetProperty(sort ?? "", BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            string orderBy = (orden != null && (Datos.Contains(orden.Name) || orden.Name == "ID" || orden.Name == "FechaModificacion") ? Columna(orden.Name) : "ID")
                + (string.Equals(dir, "DESC", StringComparison.OrdinalIgnoreCase) ? " DESC" : " ASC");
            // Total counts every match without paging. OFFSET and FETCH are added only when limit
            // is given, with start defaulting to 0.
            return new PagedList<Regla>
            {
                Total = ExecuteScalar<int>("SELECT COUNT(*) FROM Regla WHERE " + condicion, param),
                Items = Buscar(condicion + " ORDER BY " + orderBy + (limit != null ? " OFFSET @start ROWS FETCH NEXT @limit ROWS ONLY" : ""), param),
            };
        }

        /// <summary>Reglas activas ese día para la sede, alguno de los agendables y alguna de las especialidades (las que no fijan uno valen para todos).</summary>
        internal List<Regla> GetAplicables(DateTime fecha, int sedeID, List<int> agendables, List<int> especialidades) =>
            Buscar(@"Activa = 1 AND FechaDesde <= @fecha AND (FechaHasta IS NULL OR FechaHasta >= @fecha) AND (SedeID IS NULL OR SedeID = @sedeID)
 AND (EfectorID IS NULL OR EfectorID IN @agendables) AND (EspecialidadID IS NULL OR EspecialidadID IN @especialidades) ORDER BY ID",
                new { fecha = fecha.Date, sedeID, agendables = agendables.DefaultIfEmpty(0), especialidades = especialidades.DefaultIfEmpty(0) });

        /// <summary>
        /// The where text is appended verbatim, so callers put their ORDER BY inside it.
        /// </summary>
        private List<Regla> Buscar(string where, object param) => Query<Regla>("SELECT ID, " + Columnas + " FROM Regla WHERE " + where, param);
    }
}
