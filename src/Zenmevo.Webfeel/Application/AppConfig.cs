/*
 * Holds the global configuration: a single AppConfig instance filled by Set with the database
 * connection factories and the Webfeel settings. The external-system factory is built from those
 * settings on demand. AppCache holds a case-insensitive map from each name of the Roles enum to
 * its value, used to resolve role names in permission strings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application
{
    public interface IDbConnectionFactory
    {
        IDbConnection CreateConnection();
    }

    public class SqlConnectionFactory : IDbConnectionFactory
    {
        private readonly string connectionString;

        public SqlConnectionFactory(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Each call returns a new, unopened connection that the caller must dispose; Dapper opens
        /// it when needed.
        /// </summary>
        public IDbConnection CreateConnection() => new SqlConnection(connectionString);
    }

    /// <summary>Configuración global de la aplicación, cargada una vez al iniciar.</summary>
    public partial class AppConfig
    {
        /// <summary>
        /// One shared instance; its properties are null until Set runs.
        /// </summary>
        public static AppConfig Instance { get; } = new AppConfig();

        public IDbConnectionFactory DbConnectionFactory { get; private set; }
        public IDbConnectionFactory AuthorizationdbConnectionFactory { get; private set; }
        public WebfeelSettings WebfeelSettings { get; private set; }
        public string AppName => WebfeelSettings?.AppName;
        /// <summary>
        /// Unlike AppName, these read the settings without a null check, so they require Set to
        /// have run.
        /// </summary>
        public int ActTypeIdDatosPersonales => WebfeelSettings.ActTypeIdDatosPersonales;
        public int ActTypeIdDisclaimer => WebfeelSettings.ActTypeIdDisclaimer;
        public int? ActTypeIDDisclaimerVideoConsulta => WebfeelSettings.ActTypeIDDisclaimerVideoConsulta;
        public int? ActTypeIDAttestation => WebfeelSettings.ActTypeIDAttestation;
        public bool UseCatalogMWAlfabeta => WebfeelSettings.UseCatalogMWAlfabeta;

        /// <summary>
        /// Built on first use from the current settings.
        /// </summary>
        private ExternalIO.ExternalIOFactory externalIOFactory;

        /// <summary>La fábrica de servicios de sistemas externos que nombran los settings.</summary>
        public ExternalIO.ExternalIOFactory ExternalIOFactory => externalIOFactory ?? (externalIOFactory = ExternalIO.ExternalIOFactory.Create(WebfeelSettings));

        /// <summary>Si la aplicación trabaja con los sistemas externos de las empresas.</summary>
        public bool HayExternalIO => !string.IsNullOrWhiteSpace(WebfeelSettings?.ExternalIOFactoryType);

        public void Set(IDbConnectionFactory dbConnectionFactory, string empresa, string appKey, WebfeelSettings settings, IDbConnectionFactory authorizationdbConnectionFactory)
        {
            DbConnectionFactory = dbConnectionFactory;
            WebfeelSettings = settings;
            AuthorizationdbConnectionFactory = authorizationdbConnectionFactory;
            // Clearing the cache makes the next access rebuild the factory from the new settings.
            externalIOFactory = null;
        }
    }

    /// <summary>Datos que se mantienen en memoria durante la vida de la aplicación.</summary>
    public static class AppCache
    {
        /// <summary>Roles por nombre, tal como se nombran en AppPermissions.json.</summary>
        public static IReadOnlyDictionary<string, int> Roles { get; } = Enum.GetNames(typeof(Roles))
            .ToDictionary(name => name, name => (int)Enum.Parse(typeof(Roles), name), StringComparer.OrdinalIgnoreCase);
    }
}
