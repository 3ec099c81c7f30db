/*
 * Looks up rows of the GenericKey table by an exact KeyField and KeyValue pair. The query runs on
 * the connection and transaction given to the constructor, so it takes part in the caller's
 * transaction.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using Dapper;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    /// <summary>La tabla GenericKey: claves de búsqueda de entidades, roles y actos.</summary>
    public class GenericKeyIO
    {
        public const string _tableName = "GenericKey";

        private readonly SqlConnection connection;
        private readonly SqlTransaction transaction;

        public GenericKeyIO(SqlConnection connection, SqlTransaction transaction)
        {
            this.connection = connection;
            this.transaction = transaction;
        }

        /// <summary>
        /// Several rows can share one key. Dapper returns them in no stated order, and it returns
        /// an empty sequence when nothing matches.
        /// </summary>
        public IEnumerable<GenericKey> Search(string keyField, string keyValue) =>
            connection.Query<GenericKey>("SELECT GenericKeyID, KeyField, KeyValue, TargetType, TargetId FROM " + _tableName + " WHERE KeyField = @keyField AND KeyValue = @keyValue",
                new { keyField, keyValue }, transaction);
    }
}
