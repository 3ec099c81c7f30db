/*
 * Builds external-access settings in Load from app settings keys, with fallbacks for lifetimes,
 * document-type lists and the agendable XPath, and then answers document-type checks against the
 * loaded sets. Properties have private setters and are filled only in Load, so new configuration
 * needs another Load call.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;

namespace Zenmevo.PrestadoresAPI.Models.ExternalAccess
{
    public sealed class ExternalAccessSettings
    {
        /// <summary>
        /// Used only when the patient list key is missing or blank; a configured list replaces
        /// these entirely rather than adding to them.
        /// </summary>
        private static readonly string[] DefaultPatientDocumentTypes =
        {
            "DNI",
            "PASAPORTE",
            "LE",
            "CI",
            "DNI PROVISORIO",
            "OTROS"
        };

        private static readonly string[] DefaultProfessionalDocumentTypes =
        {
            "DNI"
        };

        public string ClientId { get; private set; }

        public string IntegrationKeyHash { get; private set; }

        public Uri CleverPrestadoresUri { get; private set; }

        public TimeSpan LaunchCodeLifetime { get; private set; }

        public TimeSpan AccessTokenLifetime { get; private set; }

        public ISet<string> AllowedPatientDocumentTypes { get; private set; }

        public ISet<string> AllowedProfessionalDocumentTypes { get; private set; }

        /// <summary>
        /// Falls back to /Agendable/CUIT only when the key is absent; a key present with a blank
        /// value yields an empty string, because Read trims it to "" instead of returning null.
        /// </summary>
        public string AgendableCuitXPath { get; private set; }

        /// <summary>
        /// La funcionalidad queda desactivada si falta cualquier setting obligatorio o
        /// el frontend de prestadores no tiene una URL absoluta valida.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return !string.IsNullOrWhiteSpace(ClientId)
                    && !string.IsNullOrWhiteSpace(IntegrationKeyHash)
                    && CleverPrestadoresUri != null;
            }
        }

        public static ExternalAccessSettings Load()
        {
            return new ExternalAccessSettings
            {
                ClientId = Read("ExternalPatientDocumentsAccessClientId"),
                IntegrationKeyHash = Read("ExternalPatientDocumentsAccessKeyHash"),
                CleverPrestadoresUri = ReadAbsoluteUri("ExternalPatientDocumentsAccessFrontendUrl"),
                LaunchCodeLifetime = TimeSpan.FromSeconds(ReadPositiveInt("ExternalPatientDocumentsAccessCodeExpirationSeconds", 60)),
                AccessTokenLifetime = ReadTokenLifetime(),
                AllowedPatientDocumentTypes = ReadDocumentTypes(
                    "ExternalPatientDocumentsAccessAllowedDocumentTypes",
                    DefaultPatientDocumentTypes),
                AllowedProfessionalDocumentTypes = ReadDocumentTypes(
                    "ExternalPatientDocumentsAccessAllowedProfessionalDocumentTypes",
                    DefaultProfessionalDocumentTypes),
                AgendableCuitXPath = Read("AgendableCUITXmlPath") ?? "/Agendable/CUIT"
            };
        }

        public bool IsAllowedPatientDocumentType(string documentType)
        {
            // Input is trimmed and matched ignoring case, so " dni " is allowed under the
            // defaults, while null or blank input is rejected.
            return !string.IsNullOrWhiteSpace(documentType)
                && AllowedPatientDocumentTypes.Contains(documentType.Trim());
        }

        public bool IsAllowedProfessionalDocumentType(string documentType)
        {
            return !string.IsNullOrWhiteSpace(documentType)
                && AllowedProfessionalDocumentTypes.Contains(documentType.Trim());
        }

        private static string Read(string key)
        {
            // Missing keys give null, and present values are trimmed.
            return ConfigurationManager.AppSettings[key]?.Trim();
        }

        private static Uri ReadAbsoluteUri(string key)
        {
            Uri uri;
            // Only absolute http or https URIs are kept; a relative path or another scheme such as
            // ftp gives null, which turns IsEnabled off.
            return Uri.TryCreate(Read(key), UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? uri
                : null;
        }

        private static int ReadPositiveInt(string key, int fallback)
        {
            int value;
            // NumberStyles.Integer allows surrounding spaces and a sign, but "-5", "0" or "1.5"
            // still return the fallback, e.g. 60 seconds for the launch code.
            return int.TryParse(Read(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                && value > 0
                    ? value
                    : fallback;
        }

        /// <summary>
        /// The minutes key wins when positive, then DiasToken in days, then one day. For example,
        /// minutes "90" gives 1h30m; with no minutes key, DiasToken "0.5" gives 12 hours, while
        /// "0,5" fails invariant parsing and gives one day.
        /// </summary>
        private static TimeSpan ReadTokenLifetime()
        {
            int minutes;
            if (int.TryParse(Read("ExternalPatientDocumentsAccessTokenExpirationMinutes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out minutes)
                && minutes > 0)
            {
                return TimeSpan.FromMinutes(minutes);
            }

            double days;
            if (double.TryParse(Read("DiasToken"), NumberStyles.Float, CultureInfo.InvariantCulture, out days)
                && days > 0)
            {
                // A day count beyond TimeSpan's range, including "Infinity", makes FromDays throw
                // OverflowException.
                return TimeSpan.FromDays(days);
            }

            return TimeSpan.FromDays(1);
        }

        private static ISet<string> ReadDocumentTypes(string key, IEnumerable<string> defaultValues)
        {
            string configured = Read(key);
            // A configured list replaces the defaults completely; it is split on commas, and each
            // entry is trimmed, with empty ones dropped.
            IEnumerable<string> values = !string.IsNullOrWhiteSpace(configured)
                ? configured.Split(',')
                : defaultValues;

            // The case-insensitive set collapses duplicates, so "dni, Pasaporte,,DNI" gives two
            // entries; a value made only of commas gives an empty set that allows nothing.
            return new HashSet<string>(
                values.Select(value => value.Trim()).Where(value => value.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }
    }
}
