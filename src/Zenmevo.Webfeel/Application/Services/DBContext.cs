/*
 * Holds one SQL connection, opened lazily, and at most one transaction over it, for the services
 * that share this context.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>Una conexión (y su transacción, si hay) compartida por los servicios de un pedido.</summary>
    public class DBContext : IDisposable
    {
        private SqlConnection connection;

        public DBContext() : this(AppConfig.Instance.DbConnectionFactory) { }

        public DBContext(IDbConnectionFactory factory)
        {
            connection = (SqlConnection)factory.CreateConnection();
        }

        /// <summary>La conexión, abierta.</summary>
        public SqlConnection Connection
        {
            get
            {
                // Opens on any access while the connection is not open, so callers never open it
                // themselves.
                if (connection.State != ConnectionState.Open)
                    connection.Open();
                return connection;
            }
        }

        public SqlTransaction Transaction { get; private set; }

        public void BeginTransaction()
        {
            // A second call while one is active keeps the existing transaction instead of nesting.
            if (Transaction == null)
                Transaction = Connection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            Transaction?.Commit();
            // Clearing after commit or rollback lets the next BeginTransaction start a fresh one;
            // with no transaction, both calls do nothing.
            Transaction = null;
        }

        public void RollbackTransaction()
        {
            Transaction?.Rollback();
            Transaction = null;
        }

        public void Dispose()
        {
            Transaction?.Dispose();
            Transaction = null;
            connection?.Dispose();
            connection = null;
        }
    }
}
