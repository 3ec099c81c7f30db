/*
 * Records shift operations as rows in LogTurnos. Each read of WebfeelRepository.Turnos creates a
 * new WebfeelTurnosRepository, which in turn creates repositories that all share the same
 * DBContext. TurnosLogRepository inserts a prepared LogItem synchronously.
 * TurnosLogReportesRepository reuses the same SQL but builds the LogItem from separate arguments
 * and runs it asynchronously on the context's connection and transaction.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.Models;

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class WebfeelRepository
    {
        /// <summary>
        /// A new instance is created on every read; it holds nothing but the shared context.
        /// </summary>
        public Zenmevo.Webfeel.Application.Repositories.Turnos.WebfeelTurnosRepository Turnos => new Zenmevo.Webfeel.Application.Repositories.Turnos.WebfeelTurnosRepository(dbContext);
    }
}

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    /// <summary>Los repositorios de turnos de WebfeelRepository.</summary>
    public partial class WebfeelTurnosRepository
    {
        private readonly DBContext dbContext;

        public WebfeelTurnosRepository(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        public TurnosLogRepository TurnosLogRepository => new TurnosLogRepository(dbContext);
    }

    /// <summary>El log de las operaciones de turnos (tabla LogTurnos).</summary>
    public class TurnosLogRepository : RepositoryBase
    {
        public TurnosLogRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// The parameter names match LogItem's properties, so Dapper binds them by name.
        /// </summary>
        protected const string InsertSql = @"INSERT INTO LogTurnos (Fecha, IdCita, Usuario, Aplicacion, Metodo, IdSede, IdPaciente, IdAgendable, FechaTurno, Estado, Mensaje, Oficina)
 VALUES (@Fecha, @IdCita, @Usuario, @Aplicacion, @Metodo, @IdSede, @IdPaciente, @IdAgendable, @FechaTurno, @Estado, @Mensaje, @Oficina)";

        /// <summary>Guarda el registro; sin fecha, con la de ahora.</summary>
        public void Insert(LogItem item)
        {
            // A default Fecha is taken as unset and replaced with the local time, which also
            // changes the caller's item.
            item.Fecha = item.Fecha == default(DateTime) ? DateTime.Now : item.Fecha;
            Execute(InsertSql, item);
        }
    }

    /// <summary>El log de turnos del que salen los reportes de operaciones.</summary>
    public class TurnosLogReportesRepository : TurnosLogRepository
    {
        public TurnosLogReportesRepository(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// Fecha is always the current local time, and id_log is stored as IdCita.
        /// </summary>
        public Task InsertLogTurnos(int id_log, string modifiedUser, string modifiedApp, string method, int? idSede, int? idPaciente, int? idAgendable, string fechaTurno,
            string estadoOperacion, string mensaje, string oficina) =>
            dbContext.Connection.ExecuteAsync(InsertSql, new LogItem
            {
                Fecha = DateTime.Now, IdCita = id_log, Usuario = modifiedUser, Aplicacion = modifiedApp, Metodo = method, IdSede = idSede, IdPaciente = idPaciente,
                IdAgendable = idAgendable, FechaTurno = fechaTurno, Estado = estadoOperacion, Mensaje = mensaje, Oficina = oficina
            }, dbContext.Transaction);
    }
}
