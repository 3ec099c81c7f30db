using System.Data.SqlClient;
using Dapper;

namespace Zenmevo.Webfeel.IO.Infrastructure
{
    /// <summary>Consultas sobre el catálogo de la base, para las tablas que no todas las instalaciones tienen.</summary>
    public class TableIO
    {
        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public TableIO(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>1 si la tabla existe en ese esquema, 0 si no.</summary>
        public int GetTable(string tableName, string schema) =>
            connection.ExecuteScalar<int>("SELECT CASE WHEN OBJECT_ID(N'" + (schema + "." + tableName).Replace("'", "''") + "', N'U') IS NULL THEN 0 ELSE 1 END", null, transaction);
    }
}
