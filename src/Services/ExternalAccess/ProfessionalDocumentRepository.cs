/*
 * Finds entity IDs for a person's document through two separate database lookups. One follows
 * generic keys named 'Documento.<type>' to person roles and their entities. The other scans active
 * Agendable entity roles whose consolidated XML mentions the DNI, keeping those whose CUIT, read
 * by XPath, carries that DNI. Both return IDs that are distinct ignoring case, and the second also
 * reports whether any candidate's CUIT was unusable or belonged to another DNI.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Infrastructure;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;


namespace Zenmevo.PrestadoresAPI.Services.ExternalAccess
{
    internal sealed class ProfessionalDocumentRepository
    {
        private readonly DBContext dbContext;

        public ProfessionalDocumentRepository(DBContext dbContext)
        {
            this.dbContext = dbContext ?? throw new ArgumentNullException(nameof(dbContext));
        }

        public IEnumerable<string> FindEntityIdsByGenericKey(string documentType, string documentNumber)
        {
            var tableIO = new TableIO(dbContext.Connection, dbContext.Transaction);

            // When GetTable reports 0 for the generic-key table in the dbo schema, no search runs
            // and the result is empty.
            if (tableIO.GetTable(GenericKeyIO._tableName, "dbo") == 0)
            {
                return Enumerable.Empty<string>();
            }

            var personRoleRepository = new PersonRoleRepository(dbContext);
            var repository = new GenericKeysRepository(dbContext);
            // Example: documentType 'DNI' searches the field 'Documento.DNI'; the number is passed
            // on without digit normalization.
            var documentField = "Documento." + documentType;
            var genericKeys = repository.Search(documentField, documentNumber);
            var entityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Only keys that target a PersonRole with an integer TargetId count, and roles with no
            // EntityID are skipped.
            foreach (var genericKey in genericKeys)
            {
                if (genericKey.TargetType != GenericKey.GenericKeyTargetType.PersonRole)
                {
                    continue;
                }

                if (!int.TryParse(genericKey.TargetId, NumberStyles.Integer, CultureInfo.InvariantCulture, out var personRoleId))
                {
                    continue;
                }

                var personRole = personRoleRepository.Get<PersonRole>(personRoleId);

                if (!string.IsNullOrWhiteSpace(personRole?.EntityID))
                {
                    entityIds.Add(personRole.EntityID);
                }
            }

            return entityIds;
        }


        /// <summary>
        /// Only a DNI document type with 6 to 8 digits is searched; anything else returns empty
        /// with the flag false. The flag becomes true when any candidate row has no usable CUIT or
        /// a CUIT for another DNI, even if other rows matched.
        /// </summary>
        public IEnumerable<string> FindEntityIdsByAgendableCuit(
            string documentType,
            string documentNumber,
            string cuitXPath,
            out bool incompatibleCuitFound)
        {
            incompatibleCuitFound = false;

            if (!string.Equals(documentType, "DNI", StringComparison.OrdinalIgnoreCase) || !TryNormalizeDni(documentNumber, out var normalizedDni))
            {
                return Enumerable.Empty<string>();
            }

            var agendableCuitXPath = string.IsNullOrWhiteSpace(cuitXPath) ? "/Agendable/CUIT" : cuitXPath.Trim();
            var entityIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The connection is opened here only if it was closed, and the finally block closes it
            // only in that case, so a connection the caller already opened stays open.
            var connectionWasClosed = dbContext.Connection.State == ConnectionState.Closed;

            try
            {
                if (connectionWasClosed)
                {
                    dbContext.Connection.Open();
                }

                using (var command = dbContext.Connection.CreateCommand())
                {
                    command.Transaction = dbContext.Transaction;
                    // Rows are Agendable roles whose dates bracket the current time, with null
                    // dates treated as open-ended; the LIKE on the XML text only pre-filters, and
                    // the CUIT check below decides.
                    command.CommandText = @"
SELECT EntityID, CONVERT(nvarchar(max), ConsolidatedXML) AS ConsolidatedXML
FROM EntityRole
WHERE RoleID = @RoleId
  AND (DateFrom IS NULL OR DateFrom <= GETDATE())
  AND (DateTo IS NULL OR DateTo >= GETDATE())
  AND CONVERT(nvarchar(max), ConsolidatedXML) LIKE @DocumentPattern";

                    AddParameter(command, "@RoleId", DbType.Int32, (int)Roles.Agendable);
                    // Leading zeros are stripped for the pattern: input '1234567' normalizes to
                    // '01234567' but is searched as '%1234567%', so XML holding the number without
                    // the zero is still found.
                    AddParameter(command, "@DocumentPattern", DbType.String, "%" + normalizedDni.TrimStart('0') + "%");

                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var entityId = reader.IsDBNull(0) ? null : reader.GetString(0);
                            var consolidatedXml = reader.IsDBNull(1) ? null : reader.GetValue(1).ToString();

                            if (string.IsNullOrWhiteSpace(entityId))
                            {
                                continue;
                            }

                            // Example: the CUIT '20-01234567-3' gives the digits '20012345673' and
                            // the DNI '01234567', which equals the normalized input.
                            if (!TryExtractDniFromCuit(consolidatedXml, agendableCuitXPath, out var mappedDni))
                            {
                                incompatibleCuitFound = true;
                                continue;
                            }

                            if (string.Equals(mappedDni, normalizedDni, StringComparison.Ordinal))
                            {
                                entityIds.Add(entityId);
                            }
                            else
                            {
                                incompatibleCuitFound = true;
                            }
                        }
                    }
                }
            }
            finally
            {
                if (connectionWasClosed && dbContext.Connection.State != ConnectionState.Closed)
                {
                    dbContext.Connection.Close();
                }
            }

            return entityIds;
        }

        /// <summary>
        /// Parses the XML, takes the first element the XPath selects and keeps only its digits.
        /// Exactly 11 digits are required, and characters 3 to 10 form the DNI. Unparsable XML, an
        /// invalid XPath or no matching element returns false.
        /// </summary>
        private static bool TryExtractDniFromCuit(string consolidatedXml, string xpath, out string dni)
        {
            dni = null;

            if (string.IsNullOrWhiteSpace(consolidatedXml))
            {
                return false;
            }

            try
            {
                var document = XDocument.Parse(consolidatedXml);
                var cuit = OnlyDigits(document.XPathSelectElement(xpath)?.Value);

                if (cuit.Length != 11)
                {
                    return false;
                }

                dni = cuit.Substring(2, 8);
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
            catch (XPathException)
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts 6 to 8 digits after non-digits are dropped, rejects all-zero input, and
        /// left-pads the result to 8. Example: '12.345.678' becomes '12345678' and '1234567'
        /// becomes '01234567', while '000000' and '123456789' fail.
        /// </summary>
        private static bool TryNormalizeDni(string value, out string normalizedDni)
        {
            var digits = OnlyDigits(value);

            if (digits.Length < 6 || digits.Length > 8 || digits.TrimStart('0').Length == 0)
            {
                normalizedDni = null;
                return false;
            }

            normalizedDni = digits.PadLeft(8, '0');
            return true;
        }

        /// <summary>
        /// Null or whitespace gives an empty string; otherwise every non-digit is removed, so
        /// '20-12345678-9' becomes '20123456789'.
        /// </summary>
        private static string OnlyDigits(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : new string(value.Where(char.IsDigit).ToArray());
        }

        private static void AddParameter(IDbCommand command, string name, DbType type, object value)
        {
            var parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            // Null is converted to DBNull.Value, the ADO.NET form of a database NULL.
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
