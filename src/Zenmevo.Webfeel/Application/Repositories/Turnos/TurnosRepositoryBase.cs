using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Lecturas de agendas, esquemas y citas que comparten los repositorios y servicios de turnos.</summary>
    public abstract class TurnosRepositoryBase : RepositoryBase
    {
        protected TurnosRepositoryBase(DBContext dbContext) : base(dbContext) { }

        /// <summary>Condición sobre la agenda a: su sede es instancia de alguna de las empresas (@empresas); sin lista, todas.</summary>
        protected static string EnEmpresas(List<string> empresas, bool useCollate) => empresas == null ? "" :
            " AND a.SedeID IN (SELECT er.EntRoleID FROM EntityRole er WHERE " + SedeRepository.DeEmpresas(useCollate) + ")";

        /// <summary>Agendas (alias a) que cumplen la condición, con los EntRoleID de su sede, agendables y especialidades.</summary>
        protected List<Agenda> Agendas(string where, object param = null)
        {
            // SedeID is aliased as EntRoleID so splitOn starts the Sede object at that column.
            // Results are ordered by DateFrom, then ID.
            var agendas = dbContext.Connection.Query<Agenda, Sede, Agenda>(
                "SELECT a.ID, a.DateFrom, a.DateTo, a.Web, a.SedeID AS EntRoleID FROM Agenda a WHERE " + where + " ORDER BY a.DateFrom, a.ID",
                (a, s) => { a.Sede = s; return a; }, param, dbContext.Transaction, splitOn: "EntRoleID").ToList();
            // Links for all agendas load in two queries, not one pair per agenda.
            var ids = agendas.Select(a => a.ID).ToList();
            var agendables = Vinculos("AgendaAgendable", "AgendableID", ids);
            var especialidades = Vinculos("AgendaEspecialidad", "EspecialidadID", ids);
            foreach (var a in agendas)
            {
                // The lookup returns an empty sequence for an agenda with no links, so both lists
                // are never null.
                a.Agendables = agendables[a.ID].Select(id => new Agendable { EntRoleID = id }).ToList();
                a.Especialidades = especialidades[a.ID].Select(id => new Especialidad { EntRoleID = id }).ToList();
            }
            return agendas;
        }

        /// <summary>
        /// With no agenda ids, no query is sent. Table and column are placed into the SQL text, so
        /// they come only from the fixed names passed above.
        /// </summary>
        private ILookup<int, int> Vinculos(string tabla, string columna, List<int> agendaIDs) =>
            (agendaIDs.Count == 0 ? new List<(int, int)>() : Query<(int AgendaID, int ID)>($"SELECT AgendaID, {columna} FROM {tabla} WHERE AgendaID IN @agendaIDs ORDER BY {columna}", new { agendaIDs }))
            .ToLookup(v => v.Item1, v => v.Item2);

        /// <summary>
        /// Throws BusinessException when no agenda has that ID.
        /// </summary>
        protected Agenda GetAgenda(int id) =>
            Agendas("a.ID = @id", new { id }).SingleOrDefault() ?? throw new BusinessException("La agenda no existe.");

        /// <summary>Esquemas (alias e) que cumplen la condición.</summary>
        protected List<Esquema> Esquemas(string where, object param = null) =>
            dbContext.Connection.Query<Esquema, EspacioFisico, Esquema>(
                @"SELECT e.ID, e.AgendaID AS IDAgenda, e.DiaSemana, e.HoraDesde, e.HoraHasta, e.Frecuencia, e.DateFrom, e.DateTo, e.TurnoAcordado,
 e.EspacioFisicoID AS ID FROM Esquema e WHERE " + where + " ORDER BY e.DiaSemana, e.HoraDesde, e.ID",
                (e, ef) => { e.EspacioFisico = ef; return e; }, param, dbContext.Transaction, splitOn: "ID").ToList();

        /// <summary>Citas (alias c) que cumplen la condición, en ese orden (con paginación, si se agrega).</summary>
        protected List<Cita> Citas(string where, object param = null, string orden = "c.Fecha, c.Hora") =>
            Query<Cita>(@"SELECT c.ID, c.AgendaID, c.EsquemaID, c.Fecha, c.Hora, c.PacienteID, c.Estado, c.FechaHora_Estado, c.Sobreturno, c.TurnoAcordado, c.Observacion, c.Usuario,
 c.Origen, c.CodigoExcepcion, c.FueraRango, c.MotivoID, c.IdSesion FROM Cita c WHERE " + where + " ORDER BY " + orden, param);

        /// <summary>Citas (alias c) que ocupan su turno (no suspendidas ni movidas) y cumplen la condición.</summary>
        protected List<Cita> CitasActivas(string where, object param = null)
        {
            // A null Estado counts as occupying the slot.
            var parametros = new DynamicParameters(param);
            parametros.Add("liberados", Cita.EstadosLiberados);
            return Citas("(c.Estado IS NULL OR c.Estado NOT IN @liberados) AND " + where, parametros);
        }

        /// <summary>Hace el trabajo en la transacción del DBContext; si la abrió, la confirma o, ante un error, la deshace.</summary>
        protected T EnTransaccion<T>(Func<T> trabajo) => InTransaction(trabajo);

        /// <summary>Hace el trabajo en una transacción; un BusinessException vuelve como error.</summary>
        protected Resultado Operar(Action trabajo)
        {
            // Only BusinessException becomes an error result. Any other exception propagates after
            // the rollback.
            try
            {
                // Returns a dummy 0 so the generic transaction method can be reused.
                EnTransaccion(() => { trabajo(); return 0; });
                return Ok();
            }
            catch (BusinessException ex) { return Error(ex.Message); }
        }

        protected static Resultado Ok()
        {
            var resultado = new Resultado();
            resultado.setOK();
            return resultado;
        }

        protected static Resultado Error(string mensaje)
        {
            var resultado = new Resultado();
            resultado.setError(mensaje);
            return resultado;
        }
    }
}
