/*
 * Reads the reason lists for recesses and appointments from the Motivo table, filtered by Tipo and
 * sorted by Descripcion, using Dapper on the connection and transaction the caller passes in.
 * RecesoConfig holds a process-wide switch for whether recesses keep their observation.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.IO.Turnos
{
    /// <summary>Motivos de receso (recursos inactivos) y de cita, de la tabla Motivo.</summary>
    public class MotivosIO
    {
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public MotivosIO(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        public IEnumerable<Motivo> GetMotivosReceso() => Get("Receso");

        public IEnumerable<Motivo> GetMotivosCita() => Get("Cita");

        /// <summary>
        /// Both public getters go through here. The query runs inside the caller's transaction, so
        /// it also sees rows that transaction has written but not yet committed.
        /// </summary>
        private IEnumerable<Motivo> Get(string tipo) =>
            connection.Query<Motivo>("SELECT Id, Descripcion FROM Motivo WHERE Tipo = @tipo ORDER BY Descripcion", new { tipo }, transaction);
    }

    /// <summary>
    /// The flag is static, so one value applies to the whole process and to every caller, with no
    /// locking around it.
    /// </summary>
    public static class RecesoConfig
    {
        /// <summary>Si los recesos guardan y devuelven su observación.</summary>
        public static bool IncluirObservacion { get; set; }
    }
}
