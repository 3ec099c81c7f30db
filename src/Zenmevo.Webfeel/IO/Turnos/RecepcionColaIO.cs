using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.IO.Turnos
{
    /// <summary>La cola de la sala de espera (RecepcionCola) y el historial de estados de cada número (RecepcionColaHistorico).</summary>
    public class RecepcionColaIO
    {
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public RecepcionColaIO(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>
        /// Select and Insert share this list, so the order of the VALUES in Insert must follow it
        /// column by column.
        /// </summary>
        private const string Columnas = "IdSede, IdRecepcion, IdEspacioFisico, IdPuesto, IdPaciente, IdCita, Letra, Numero, Servicio, Estado, FechaGenerado, FechaEstado, Usuario, ExtraInfo";
        private const string Select = "SELECT Id, " + Columnas + " FROM RecepcionCola ";

        private List<RecepcionColaItem> Query(string sql, object param) => connection.Query<RecepcionColaItem>(sql, param, transaction).ToList();

        public RecepcionColaItem Get(int id) => Query(Select + "WHERE Id = @id", new { id }).FirstOrDefault();

        /// <summary>Los números de la cita, el más reciente primero; sin incluirFinalizados, sólo los que el médico no recibió ni se cancelaron.</summary>
        public List<RecepcionColaItem> GetByCita(int idCita, bool incluirFinalizados) =>
            Query(Select + "WHERE IdCita = @idCita" + (incluirFinalizados ? "" : " AND Estado NOT IN @finalizados") + " ORDER BY FechaGenerado DESC, Id DESC",
                new { idCita, finalizados = new[] { RecepcionColaEstado.AtendidoPorMedico, RecepcionColaEstado.Cancelado } });

        /// <summary>Los números de la sede generados entre desde y hasta, en esos estados (todos si no se dan) y de esa recepción
        /// (con los que no son de ninguna, como los check-in) o de todas.</summary>
        public List<RecepcionColaItem> Search(int idSede, IEnumerable<string> estados, int? idRecepcion, DateTime desde, DateTime hasta) =>
            Query(Select + "WHERE IdSede = @idSede AND FechaGenerado >= @desde AND FechaGenerado <= @hasta"
                + (estados?.Any() == true ? " AND Estado IN @estados" : "") + (idRecepcion.HasValue ? " AND (IdRecepcion = @idRecepcion OR IdRecepcion IS NULL)" : "")
                + " ORDER BY FechaGenerado, Id", new { idSede, estados = estados?.ToList(), idRecepcion, desde, hasta });

        /// <summary>
        /// Both date bounds are inclusive, and the oldest comes first. Id breaks ties on the same
        /// FechaGenerado.
        /// </summary>
        public List<RecepcionColaItem> GetByPaciente(int idPaciente, DateTime desde, DateTime hasta) =>
            Query(Select + "WHERE IdPaciente = @idPaciente AND FechaGenerado >= @desde AND FechaGenerado <= @hasta ORDER BY FechaGenerado, Id", new { idPaciente, desde, hasta });

        /// <summary>Los estados por los que pasaron los números de la cita, en orden.</summary>
        public List<RecepcionColaItem> GetHistoricoByCita(int idCita) =>
            Query(@"SELECT c.Id, c.IdSede, c.IdRecepcion, c.IdEspacioFisico, h.IdPuesto, c.IdPaciente, c.IdCita, c.Letra, c.Numero, c.Servicio, h.Estado, c.FechaGenerado, h.FechaEstado, h.Usuario, c.ExtraInfo
 FROM RecepcionColaHistorico h JOIN RecepcionCola c ON c.Id = h.IdColaItem WHERE c.IdCita = @idCita ORDER BY h.FechaEstado, h.Id", new { idCita });

        /// <summary>Guarda el número nuevo con el siguiente Numero de su sede y letra en el día; le asigna Id y Numero.</summary>
        public void Insert(RecepcionColaItem item)
        {
            // Numero is the next one for the sede and letter within the calendar day of
            // FechaGenerado, [dia, diaSiguiente). If letter A already reached 7 that day, the new
            // one gets 8, and the first one of a day gets 1.
            var fila = connection.QuerySingle<(int Id, int Numero)>(@"INSERT INTO RecepcionCola (" + Columnas + @") OUTPUT INSERTED.Id, INSERTED.Numero
 VALUES (@IdSede, @IdRecepcion, @IdEspacioFisico, @IdPuesto, @IdPaciente, @IdCita, @Letra, (SELECT ISNULL(MAX(Numero), 0) + 1 FROM RecepcionCola WHERE IdSede = @IdSede AND Letra = @Letra
 AND FechaGenerado >= @dia AND FechaGenerado < @diaSiguiente), @Servicio, @Estado, @FechaGenerado, @FechaEstado, @Usuario, @ExtraInfo)",
                new { item.IdSede, item.IdRecepcion, item.IdEspacioFisico, item.IdPuesto, item.IdPaciente, item.IdCita, item.Letra, item.Servicio, item.Estado, item.FechaGenerado, item.FechaEstado, item.Usuario, item.ExtraInfo,
                    dia = item.FechaGenerado.Date, diaSiguiente = item.FechaGenerado.Date.AddDays(1) }, transaction);
            (item.Id, item.Numero) = fila;
            // The history row is written only after Id is known, because it points to the item
            // through IdColaItem.
            Historico(item);
        }

        /// <summary>Guarda estado, fecha de estado, puesto y usuario del número, y los agrega a su historial.</summary>
        public void UpdateEstado(RecepcionColaItem item)
        {
            // Only these four columns change, and the rest of the item is ignored.
            connection.Execute("UPDATE RecepcionCola SET Estado = @Estado, FechaEstado = @FechaEstado, IdPuesto = @IdPuesto, Usuario = @Usuario WHERE Id = @Id", item, transaction);
            Historico(item);
        }

        /// <summary>
        /// Each call appends one row and never updates earlier ones, so the history keeps every
        /// state change.
        /// </summary>
        private void Historico(RecepcionColaItem item) =>
            connection.Execute("INSERT INTO RecepcionColaHistorico (IdColaItem, Estado, FechaEstado, IdPuesto, Usuario) VALUES (@Id, @Estado, @FechaEstado, @IdPuesto, @Usuario)", item, transaction);
    }
}
