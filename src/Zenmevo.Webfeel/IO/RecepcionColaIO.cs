using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.IO.Turnos
{
    /// <summary>Los turnos de la cola de recepción (tabla RecepcionCola).</summary>
    public class RecepcionColaIO
    {
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public RecepcionColaIO(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>Los turnos de la cita, del más nuevo al más viejo; sin incluirFinalizados, sólo los que no se atendieron.</summary>
        public List<RecepcionColaItem> GetByCita(int idCita, bool incluirFinalizados) =>
            connection.Query<RecepcionColaItem>("SELECT Id, IdSede, IdRecepcion, IdEspacioFisico, IdCita, IdPaciente, Servicio, Letra, Numero, Estado, FechaGenerado, FechaEstado, ExtraInfo"
                + " FROM RecepcionCola WHERE IdCita = @idCita" + (incluirFinalizados ? "" : " AND Estado <> @atendido") + " ORDER BY FechaGenerado DESC, Id DESC",
                new { idCita, atendido = RecepcionColaEstado.AtendidoOK }, transaction).ToList();

        public void UpdateEstado(RecepcionColaItem item) =>
            connection.Execute("UPDATE RecepcionCola SET Estado = @Estado, FechaEstado = @FechaEstado WHERE Id = @Id", item, transaction);

        /// <summary>Pone el turno en la cola con el número siguiente del día para su sede y letra; le asigna Id y Numero.</summary>
        public void Insert(RecepcionColaItem item)
        {
            item.Numero = connection.ExecuteScalar<int>("SELECT COUNT(*) + 1 FROM RecepcionCola WHERE IdSede = @IdSede AND Letra = @Letra AND FechaGenerado >= @hoy",
                new { item.IdSede, item.Letra, hoy = item.FechaGenerado.Date }, transaction);
            item.Id = connection.ExecuteScalar<int>(@"INSERT INTO RecepcionCola (IdSede, IdRecepcion, IdEspacioFisico, IdCita, IdPaciente, Servicio, Letra, Numero, Estado, FechaGenerado, FechaEstado, ExtraInfo)
 OUTPUT INSERTED.Id VALUES (@IdSede, @IdRecepcion, @IdEspacioFisico, @IdCita, @IdPaciente, @Servicio, @Letra, @Numero, @Estado, @FechaGenerado, @FechaEstado, @ExtraInfo)", item, transaction);
        }
    }
}
