/*
 * Reads app settings and the authorizationDB connection string into one settings object each time
 * it is constructed, and HLServerConfig and O2KSettings are small holders the constructor fills
 * from their own keys. Missing keys leave strings null and flags false, and the constructor also
 * writes one static setting outside this object.
 */
using Zenmevo.Webfeel.Models.DTO;
using System;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class WebApiSettings
    {
        public bool UseCollate { get; private set; }
        public bool MedicamentIO_UseCollate { get; private set; }
        public bool ClinicalSummaryIO_UseCollate { get; private set; }
        public string ClinicalSummaryIO_CollateName { get; private set; }
        /// <summary>
        /// Unlike the other properties, this one has a public setter, so callers can override the
        /// configured value after construction.
        /// </summary>
        public bool CastEntroleString { get; set; }
        public bool UsaCodigoPrestacionExt { get; private set; }
        public string SistemaExternoPrestEID { get; private set; }
        public string UrlCliente { get; private set; }

        public HLServerConfig HLServerConfig { get; private set; }
        public O2KSettings O2KSettings { get; private set; }
        public string NoPosConnectionstring { get; private set; }

        public WebApiSettings()
        {
            HLServerConfig = new HLServerConfig
            {
                EntityID = System.Configuration.ConfigurationManager.AppSettings["HLServer.EntityID"],
                RemoteAddress = System.Configuration.ConfigurationManager.AppSettings["HLServer.RemoteAddress"]
            };

            UrlCliente = System.Configuration.ConfigurationManager.AppSettings["WebUserActivation.UrlCliente"];

            O2KSettings = new O2KSettings
            {
                EntityID = System.Configuration.ConfigurationManager.AppSettings["O2KEntityID"]
            };
            
            // Null when no authorizationDB connection string is configured.
            NoPosConnectionstring = System.Configuration.ConfigurationManager.ConnectionStrings["authorizationDB"]?.ConnectionString;

            SistemaExternoPrestEID = System.Configuration.ConfigurationManager.AppSettings["SistemaExternoPrestEID"];

            // A flag is true only when its value lowercases to "true", so "True" counts, while
            // "1", "yes" or a missing key give false.
            CastEntroleString = System.Configuration.ConfigurationManager.AppSettings["CastEntroleString"]?.ToLower() == "true";

            UseCollate = System.Configuration.ConfigurationManager.AppSettings["UseCollate"]?.ToLower() == "true";

            MedicamentIO_UseCollate = System.Configuration.ConfigurationManager.AppSettings["MedicamentIO_UseCollate"] != null && System.Configuration.ConfigurationManager.AppSettings["MedicamentIO_UseCollate"]?.ToLower() == "true";

            ClinicalSummaryIO_UseCollate = System.Configuration.ConfigurationManager.AppSettings["ClinicalSummaryIO_UseCollate"] != null && System.Configuration.ConfigurationManager.AppSettings["ClinicalSummaryIO_UseCollate"]?.ToLower() == "true";

            // A blank or missing name falls back to SQL_Latin1_General_CP1_CI_AS; any other value
            // is used untrimmed.
            ClinicalSummaryIO_CollateName = string.IsNullOrWhiteSpace(System.Configuration.ConfigurationManager.AppSettings["ClinicalSummaryIO_CollateName"])? "SQL_Latin1_General_CP1_CI_AS" : System.Configuration.ConfigurationManager.AppSettings["ClinicalSummaryIO_CollateName"];           

            // Writes a static setting, not an instance property, so its value comes from whichever
            // WebApiSettings was constructed last.
            Webfeel.IO.Turnos.RecesoConfig.IncluirObservacion = System.Configuration.ConfigurationManager.AppSettings["RecesosConObservacion"]?.ToLower() == "true";
        }

    }

    public class O2KSettings
    {
        public string EntityID { get; set; }
    }

    public class HLServerConfig
    {
        public string EntityID { get; set; }
        public string RemoteAddress { get; set; }
    }
}
