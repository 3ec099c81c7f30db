/*
 * Writes one row per audit event into dbo.AuditoriaCambios, trimming and truncating text fields to
 * the parameter sizes first. Before each insert it checks that the table exists. The answer is
 * cached in static fields shared by every instance and refreshed at most every five minutes under
 * a semaphore. While the table is reported missing, inserts are skipped without error. Failures
 * while building the row, checking the table or inserting are caught in RegistrarAsync and logged
 * by exception type only, so callers never see them.
 */
using log4net;
using Zenmevo.PrestadoresAPI.Utilities;
using Zenmevo.Webfeel.Application;
using System;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Zenmevo.PrestadoresAPI.Services
{
    internal sealed class AuditoriaService
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AuditoriaService));
        /// <summary>
        /// How long a cached table-existence answer is reused before the database is queried again.
        /// </summary>
        private static readonly TimeSpan IntervaloVerificacionEsquema = TimeSpan.FromMinutes(5);
        /// <summary>
        /// Allows one check at a time, so concurrent callers wait and then read the cached result
        /// instead of all querying.
        /// </summary>
        private static readonly SemaphoreSlim VerificacionEsquemaLock = new SemaphoreSlim(1, 1);
        private static bool _esquemaAuditoriaDisponible;
        /// <summary>
        /// MinValue forces a query on the first call after startup.
        /// </summary>
        private static DateTime _proximaVerificacionEsquemaUtc = DateTime.MinValue;

        public async Task RegistrarAsync(
            string username,
            string grupo,
            string accion,
            string motivo,
            string entidadId,
            object estadoInicial = null,
            object estadoFinal = null,
            bool permitirMotivoNulo = false)
        {
            try
            {
                // Required fields become "DESCONOCIDO" when blank. Motivo becomes null instead
                // only when permitirMotivoNulo is true.
                await InsertarAsync(new AuditoriaCambio
                {
                    Username = Normalizar(username, 100),
                    Grupo = Normalizar(grupo, 100),
                    Accion = Normalizar(accion, 100),
                    Motivo = permitirMotivoNulo
                        ? NormalizarOpcional(motivo, 100)
                        : Normalizar(motivo, 100),
                    EntidadId = Normalizar(entidadId, 200),
                    EstadoInicial = AuditoriaEstadoFactory.Crear(estadoInicial),
                    EstadoFinal = AuditoriaEstadoFactory.Crear(estadoFinal),
                });
            }
            catch (Exception ex)
            {
                // No exponer el mensaje interno: puede proceder de la capa de datos y contener detalles sensibles.
                try
                {
                    Logger.ErrorFormat(
                        "No se pudo registrar una auditoría de Prestadores. TipoFalla: {0}. La operación funcional no será afectada.",
                        ex.GetType().FullName ?? "Exception");
                }
                catch
                {
                    // El fallo de telemetría o del factory de logging nunca se propaga hacia el flujo del CU.
                }
            }
        }

        private static async Task InsertarAsync(AuditoriaCambio cambio)
        {
            // A false answer, including a cached one, skips the insert for up to five minutes.
            if (!await EsquemaAuditoriaDisponibleAsync())
                return;

            // The connection and command are disposed on every path, including the early async
            // return.
            using (var connection = AppConfig.Instance.DbConnectionFactory.CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
INSERT INTO dbo.AuditoriaCambios
    (Username, Grupo, Accion, EntidadId, EstadoInicial, EstadoFinal, Motivo)
VALUES
    (@Username, @Grupo, @Accion, @EntidadId, @EstadoInicial, @EstadoFinal, @Motivo);";

                AgregarParametro(command, "@Username", DbType.String, 100, cambio.Username);
                AgregarParametro(command, "@Grupo", DbType.String, 100, cambio.Grupo);
                AgregarParametro(command, "@Accion", DbType.String, 100, cambio.Accion);
                AgregarParametro(command, "@EntidadId", DbType.String, 200, cambio.EntidadId);
                // Size 0 leaves the XML parameters without a size, since AgregarParametro sets
                // Size only for positive values.
                AgregarParametro(command, "@EstadoInicial", DbType.Xml, 0, cambio.EstadoInicial);
                AgregarParametro(command, "@EstadoFinal", DbType.Xml, 0, cambio.EstadoFinal);
                AgregarParametro(command, "@Motivo", DbType.String, 100, cambio.Motivo);

                // Uses the async API when the provider's types derive from DbConnection and
                // DbCommand; otherwise it falls back to the blocking calls below.
                if (connection is DbConnection dbConnection &&
                    command is DbCommand dbCommand)
                {
                    await dbConnection.OpenAsync();
                    await dbCommand.ExecuteNonQueryAsync();
                    return;
                }

                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        private static async Task<bool> EsquemaAuditoriaDisponibleAsync()
        {
            await VerificacionEsquemaLock.WaitAsync();
            try
            {
                DateTime ahoraUtc = DateTime.UtcNow;
                // Within the interval the cached flag is returned without touching the database.
                if (ahoraUtc < _proximaVerificacionEsquemaUtc)
                    return _esquemaAuditoriaDisponible;

                // If the query throws, neither field changes, so the next call queries again, and
                // the exception reaches RegistrarAsync's catch.
                _esquemaAuditoriaDisponible = await ConsultarEsquemaAuditoriaAsync();
                // Counted from when the check began, not when the query finished.
                _proximaVerificacionEsquemaUtc = ahoraUtc.Add(IntervaloVerificacionEsquema);
                return _esquemaAuditoriaDisponible;
            }
            finally
            {
                VerificacionEsquemaLock.Release();
            }
        }

        private static async Task<bool> ConsultarEsquemaAuditoriaAsync()
        {
            using (var connection = AppConfig.Instance.DbConnectionFactory.CreateConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = @"
SELECT CASE
    WHEN OBJECT_ID(N'dbo.AuditoriaCambios', N'U') IS NOT NULL
    THEN CAST(1 AS BIT)
    ELSE CAST(0 AS BIT)
END;";

                object value;
                if (connection is DbConnection dbConnection &&
                    command is DbCommand dbCommand)
                {
                    await dbConnection.OpenAsync();
                    value = await dbCommand.ExecuteScalarAsync();
                }
                else
                {
                    connection.Open();
                    value = command.ExecuteScalar();
                }

                // A null or DBNull result counts as table missing.
                return value != null && value != DBNull.Value && Convert.ToBoolean(value);
            }
        }

        private static void AgregarParametro(
            IDbCommand command,
            string nombre,
            DbType tipo,
            int size,
            object valor)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = nombre;
            parameter.DbType = tipo;
            if (size > 0)
                parameter.Size = size;

            // Null values are sent as DBNull, because a parameter whose Value is null is not
            // treated as SQL NULL.
            parameter.Value = valor ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        private static string Normalizar(string valor, int maxLength)
        {
            // Blank input becomes the placeholder; otherwise the value is trimmed and then
            // truncated. For example, a 250-character entity id keeps its first 200 characters.
            string normalized = string.IsNullOrWhiteSpace(valor) ? AuditoriaLogin.Desconocido : valor.Trim();
            return normalized.Length > maxLength ? normalized.Substring(0, maxLength) : normalized;
        }

        /// <summary>
        /// Like Normalizar, but blank input yields null instead of the placeholder.
        /// </summary>
        private static string NormalizarOpcional(string valor, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(valor))
                return null;

            string normalized = valor.Trim();
            return normalized.Length > maxLength ? normalized.Substring(0, maxLength) : normalized;
        }
    }
}
