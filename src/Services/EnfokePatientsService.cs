/*
 * Pulls patients that match a search from a remote HTTP service and mirrors them into the local
 * database, returning the EntRoleID of each patient found or created. FetchAndPersistAsync posts
 * the criteria as JSON with Basic authentication, and MapPacientes turns the reply into
 * EnfokePatient objects. Each patient with a document number is then looked up by document number
 * and type. A match is rewritten by ActualizarXmlPaciente only when HayCambios finds a difference,
 * and a miss is inserted by CreatePatientAsync. Both write paths use the DBContext connection,
 * open it when it is closed, and store the same two XML shapes built from the patient.
 */
#nullable disable
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;


namespace Zenmevo.PrestadoresAPI.Services
{

    /// <summary>
    /// Stateless apart from the injected DBContext and the shared static HttpClient, so concurrent
    /// calls on one instance share one database connection.
    /// </summary>
    public class EnfokePatientsService
    {
        // ⚠️ Configurar según corresponda
        private readonly string hlServerUri;

        /// <summary>
        /// Supplies the connection for the create and update transactions. This class opens it when
        /// needed but never closes or disposes it, so ownership stays with the context.
        /// </summary>
        private readonly Zenmevo.Webfeel.Application.Services.DBContext _dbContext;

        public EnfokePatientsService(Zenmevo.Webfeel.Application.Services.DBContext dbContext)
        {
            hlServerUri = "http://203.0.113.10/HLServerWebApi";
            _dbContext = dbContext;
        }

        // --------------------------------------------------
        // FLUJO PRINCIPAL
        // --------------------------------------------------
        public async Task<List<int>> FetchAndPersistAsync(EnfokePatientSearchRequest criteria)
        {
            // Collects EntRoleIDs in response order, one for each processed patient, whether it
            // was matched or newly created.
            var createdOrFound = new List<int>();

            // Mutates the caller's criteria object. Only the exact values "Masc" and "Fem" are
            // rewritten to "M" and "F", and any other value is sent unchanged.
            if (criteria.Genero != null)
            {
                if (criteria.Genero == "Masc") criteria.Genero = "M";
                if (criteria.Genero == "Fem") criteria.Genero = "F";
            }
            // 1. Serializar request
            var requestPayload = new
            {
                nombre = criteria.Nombre ?? string.Empty,
                apellido = criteria.Apellido ?? string.Empty,
                tipoDocumento = criteria.TipoDocumento,
                numeroDocumento = criteria.NumeroDocumento,
                fechaNacimiento = criteria.FechaNacimiento,
                genero = criteria.Genero
            };

            // NullValueHandling.Include keeps every key in the body, so missing criteria go out as
            // explicit JSON nulls. Nombre and Apellido are the exception: they become empty
            // strings.
            var requestJson = JsonConvert.SerializeObject(
                requestPayload,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Include
                });

            // 2. Leer configuración
            string uri = ConfigurationManager.AppSettings["HLSERVER:URI"];
            // Each setting is checked before any HTTP work, so a misconfigured host fails fast
            // with a message naming the missing key.
            if (string.IsNullOrWhiteSpace(uri))
                throw new Exception("HLSERVER:URI no configurado.");

            string userDM = ConfigurationManager.AppSettings["HLSERVER:USERDM"];
            if (string.IsNullOrWhiteSpace(userDM))
                throw new Exception("HLSERVER:USERDM no configurado.");

            string passDM = ConfigurationManager.AppSettings["HLSERVER:PASSDM"];
            if (string.IsNullOrWhiteSpace(passDM))
                throw new Exception("HLSERVER:PASSDM no configurado.");

            // Standard Basic scheme: "user:password" is encoded as UTF-8 and then Base64.
            var v = System.Text.Encoding.UTF8.GetBytes(userDM + ":" + passDM);
            string token = Convert.ToBase64String(v);
            // The operation name is appended with no separator, so the configured URI must already
            // end with a slash.
            var request = new HttpRequestMessage(HttpMethod.Post, uri + "obtenerPacientesEnfoke");
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Basic", token);

            // 3. Llamar micro-servicio (.NET Framework 4.5)
            request.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");
            // Goes through the static _http client, so a response slower than its 30-second
            // timeout makes this call throw instead of returning.
            var response = await _http.SendAsync(request)
                .ConfigureAwait(false);

            // Throws HttpRequestException for any non-2xx status, so nothing is written to the
            // database when the service fails.
            response.EnsureSuccessStatusCode();
            var responseJson = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

            // MapPacientes is lazy, so the JSON is only parsed here by ToList. Malformed JSON
            // therefore surfaces as an exception at this line.
            var pacientes = MapPacientes(responseJson).ToList();
            // An empty or unrecognised response returns an empty list without touching the
            // database.
            if (!pacientes.Any())
                return createdOrFound;

            var patientRepo = new PatientRepository(_dbContext);

            // Only the first 50 mapped patients are processed, and the rest of the response is
            // ignored.
            foreach (var p in pacientes.Take(50))
            {
                var numeroDoc = p.NumeroDocumento;
                // Patients without a document number are skipped entirely and contribute no ID to
                // the result.
                if (string.IsNullOrWhiteSpace(numeroDoc))
                    continue;

                //-- Buscar pacientes existentes por campos fijos (documento + tipoDocumento)

                var existingList = patientRepo.Search(
                                            numeroDoc,     // documento
                                            p.TipoDocumento,      // tipoDocumento
                                            null,  // ED_EstadoID
                                            null,                 // EntityID
                                            null,                 // origenPaciente
                                            null,                 // afiliadoId
                                            null,                 // email
                                            1,                    // pageNumber
                                            true,                 // traerPerfilYCoberturas
                                            false,                // traerTodasLasCoberturas
                                            false,                // traerDomicilios
                                            null)                 // reqFechaNacimiento
                                            .ToList();

                // Folds the remote gender to "M", "F" or null before comparing and writing. For
                // example "femenino" becomes "F", and "X" becomes null. A blank value is left as
                // it is.
                string genero = null;
                if (!string.IsNullOrWhiteSpace(p.Genero))
                {
                    var g = p.Genero.Trim().ToUpperInvariant();

                    if (g.StartsWith("F"))
                        genero = "F";
                    else if (g.StartsWith("M"))
                        genero = "M";

                    p.Genero = genero;
                }
                // When several local records share the same document, only the first one returned
                // by the search is used.
                if (existingList.Any())
                {
                    // The existing ID is recorded even when no update follows.
                    var existente = existingList.First();
                    createdOrFound.Add(existente.EntRoleID);
                    // CLAVE: solo actualiza si hubo cambios reales
                    if (HayCambios(existente, p))
                    {
                        // The boolean result is ignored, and a failure surfaces as an exception
                        // that aborts the remaining patients.
                        await ActualizarXmlPaciente(
                            existente.EntRoleID,
                            pacienteBase: p,
                            entityID: existente.EntityID,          // <--- Paciente.EntityID
                            actID: existente.ActID                 // <--- ACT asociado
                        ).ConfigureAwait(false);
                    }
                    continue;
                }
                else
                {
                    // -- Crear de cero
                    var newEntRoleId = await CreatePatientAsync(p).ConfigureAwait(false);
                    createdOrFound.Add(newEntRoleId);
                }
            }

            return createdOrFound;
        }

        // --------------------------------------------------
        // CREAR (transacción con SqlConnection directo)
        // --------------------------------------------------
        private async Task<int> CreatePatientAsync(EnfokePatient p)
        {
            // Both GUIDs are generated client-side, so the only server-generated key is the
            // EntityRole identity read back from the batch.
            var entityId = Guid.NewGuid();
            var actId = Guid.NewGuid();
            var now = DateTime.Now;

            var sqlConn = _dbContext.Connection;

            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);

            // XMLs
            var xmlPatient = BuildDatosPersonalesPacienteXml(p);
            var xmlDatos = BuildDatosPersonalesXml(p);

            // All five inserts run as one batch in this transaction, so a failure at any step
            // leaves no partial Entity, Person, EntityRole, Act or Participation rows.
            using (var tx = sqlConn.BeginTransaction())
            {
                try
                {
                    int entRoleId;

                    using (var cmd = sqlConn.CreateCommand())
                    {
                        cmd.Transaction = tx;

                        // SCOPE_IDENTITY is read immediately after the EntityRole insert, so it
                        // yields that row's identity. Moving another identity-generating insert
                        // ahead of the DECLARE would link Participation to the wrong ID.
                        cmd.CommandText = @"
                    INSERT INTO Entity (EntityID, CreationDate)
                    VALUES (@entityId, @now);

                    INSERT INTO Person (EntityID, Names, FatherSurname, SurNames, DOB, Sex)
                    VALUES (@entityId, @names, @fatherSurname, @surNames, @dob, @sex);

                    INSERT INTO EntityRole (RoleID, EntityID, ConsolidatedXML)
                    VALUES (@roleId, @entityId, @xmlPatient);

                    DECLARE @entRoleId INT = CAST(SCOPE_IDENTITY() AS INT);

                    INSERT INTO Act (ActID, ActDateFrom, ActMood, ActTypeID, XSDPath, CreationDT, LastUpdateDT, XMLData)
                    VALUES (@actId, @now, @mood, 100, @xsd, @now, @now, @xmlDatos);

                    INSERT INTO Participation (ActID, EntRoleID, ParticipationType)
                    VALUES (@actId, @entRoleId, 10);

                    SELECT @entRoleId;
                ";

                        cmd.Parameters.Add(new SqlParameter("@entityId", SqlDbType.UniqueIdentifier) { Value = entityId });
                        cmd.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = now });

                        // FatherSurname and SurNames both receive Apellido, and null names become
                        // empty strings rather than NULL.
                        cmd.Parameters.Add(new SqlParameter("@names", SqlDbType.NVarChar, 200) { Value = p.Nombre ?? string.Empty });
                        cmd.Parameters.Add(new SqlParameter("@fatherSurname", SqlDbType.NVarChar, 200) { Value = p.Apellido ?? string.Empty });
                        cmd.Parameters.Add(new SqlParameter("@surNames", SqlDbType.NVarChar, 200) { Value = p.Apellido ?? string.Empty });
                        // Null gender and birth date are stored as database NULL instead of empty
                        // or default values.
                        cmd.Parameters.Add(new SqlParameter("@sex", SqlDbType.NVarChar, 200) { Value = (object)p.Genero ?? DBNull.Value });
                        cmd.Parameters.Add(new SqlParameter("@dob", SqlDbType.DateTime) { Value = (object)p.FechaNacimiento ?? DBNull.Value });

                        cmd.Parameters.Add(new SqlParameter("@roleId", SqlDbType.Int) { Value = (int)Roles.Paciente });
                        // Size -1 declares NVARCHAR(MAX), so the consolidated XML is not truncated
                        // at a fixed length.
                        cmd.Parameters.Add(new SqlParameter("@xmlPatient", SqlDbType.NVarChar, -1) { Value = xmlPatient ?? string.Empty });

                        cmd.Parameters.Add(new SqlParameter("@actId", SqlDbType.UniqueIdentifier) { Value = actId });
                        cmd.Parameters.Add(new SqlParameter("@mood", SqlDbType.Int) { Value = (int)ActMoodType.EventOccurrence });
                        cmd.Parameters.Add(new SqlParameter("@xsd", SqlDbType.NVarChar, 200) { Value = "Pacientes.xsd" });
                        cmd.Parameters.Add(new SqlParameter("@xmlDatos", SqlDbType.NVarChar) { Value = xmlDatos ?? string.Empty });

                        var scalar = await cmd.ExecuteScalarAsync().ConfigureAwait(false);
                        // Guards against the batch returning no row or a NULL identity, which
                        // would otherwise make Convert.ToInt32 produce 0.
                        if (scalar == null || scalar == DBNull.Value)
                            throw new Exception("No se pudo obtener EntRoleID luego de insertar EntityRole");

                        entRoleId = Convert.ToInt32(scalar, CultureInfo.InvariantCulture);
                    }

                    tx.Commit();
                    return entRoleId;
                }
                catch (SqlException sqlEx)
                {
                    tx.Rollback();
                    throw new Exception(
                        $"Error SQL creando paciente (EntityID={entityId}): {sqlEx.Message}",
                        sqlEx);
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }
        }


        // --------------------------------------------------
        // ACTUALIZAR XML
        // --------------------------------------------------
        private static bool HayCambios(Paciente existente, EnfokePatient p)
        {
            // Compares only the fields this service writes. Any single difference returns true,
            // and only then is an update issued. Names, surname and gender are read through the
            // PersonRole view of the existing record.
            if (!StringIgualdad(((PersonRole)existente).Names, p.Nombre))
                return true;

            if (!StringIgualdad(((PersonRole)existente).SurNames, p.Apellido))
                return true;

            if (!StringIgualdad(((PersonRole)existente).Sexo, p.Genero))
                return true;

            if (!StringIgualdad(existente.Email, p.Email))
                return true;

            if (!StringIgualdad(existente.TelefonoCelular, p.Telefono))
                return true;

            // --- DOB (con tolerancia: si estaba 1800-01-01 y ahora viene null, no cuenta) ---
            if (!FechaIgual(((PersonRole)existente).DOB, p.FechaNacimiento))
                return true;

            // --- EGESID desde XMLData (DadosPessoais/EGESID) ---
            if (!EgesIdIgual(existente.XMLData, p.EgesId))
                return true;


            return false;
        }

        /// <summary>
        /// Null, empty and whitespace all count as equal, and the comparison ignores case. For
        /// example " ana " equals "ANA", and null equals "".
        /// </summary>
        private static bool StringIgualdad(string a, string b)
        {
            var x = (a ?? string.Empty).Trim();
            var y = (b ?? string.Empty).Trim();
            return string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 1800-01-01 marks a missing stored birth date, and time of day is ignored. For example, a
        /// stored 1800-01-01 against null is equal, and a stored 1990-05-02 against null differs. A
        /// stored 1800-01-01 against an incoming 1800-01-01 also differs, because the sentinel
        /// counts as absent.
        /// </summary>
        private static bool FechaIgual(DateTime existente, DateTime? nueva)
        {
            // Caso especial: fecha centinela
            var existeValida = existente.Date != new DateTime(1800, 1, 1);

            if (!existeValida && !nueva.HasValue)
                return true; // existente sin DOB y nueva sin DOB => iguales

            if (existeValida != nueva.HasValue)
                return false; // uno tiene DOB y el otro no => diferentes

            return existente.Date == nueva.Value.Date;
        }

        /// <summary>
        /// Reads the same ACT/DadosPessoais/EGESID path that BuildDatosPersonalesXml writes. A
        /// missing document, a missing element, blank text or an unparsable value all mean "no id".
        /// So stored "123" matches 123, and stored "abc" matches only a null incoming id.
        /// </summary>
        private static bool EgesIdIgual(XDocument actXmlData, int? nuevoEgesId)
        {
            if (actXmlData?.Root == null)
                return !nuevoEgesId.HasValue;

            var txt = actXmlData.Root
                .Element("DadosPessoais")?
                .Element("EGESID")?
                .Value;

            if (string.IsNullOrWhiteSpace(txt))
                return !nuevoEgesId.HasValue;

            if (!int.TryParse(txt, out var actual))
                return !nuevoEgesId.HasValue;

            return nuevoEgesId.HasValue && actual == nuevoEgesId.Value;
        }


        /// <summary>
        /// Rewrites Person, the consolidated XML and the Act XML in one transaction. Email and
        /// phone reach the database only through the two XML blobs.
        /// </summary>
        private async Task<bool> ActualizarXmlPaciente(int entRoleId, EnfokePatient pacienteBase, string entityID, string actID)
        {
            // XML consolidado EntityRole
            var xmlConsolidado = BuildDatosPersonalesPacienteXml(pacienteBase);
            var xmlDatosAct = BuildDatosPersonalesXml(pacienteBase);
            var sqlConn = _dbContext.Connection;

            // Opening on demand lets the create and update paths run in either order on the shared
            // connection.
            if (sqlConn.State != ConnectionState.Open)
                await sqlConn.OpenAsync().ConfigureAwait(false);
            var now = DateTime.Now;
            using (var tx = sqlConn.BeginTransaction())
            {
                try
                {
                    using (var cmd = sqlConn.CreateCommand())
                    {
                        cmd.Transaction = tx;

                        cmd.CommandText = @"
                UPDATE Person
                SET Names = @names,
                    FatherSurname = @fatherSurname,
                    SurNames = @surNames,
                    DOB = @dob,
                    Sex = @sex
                WHERE EntityID = @entityId;

                UPDATE EntityRole
                SET ConsolidatedXML = @xmlPatient
                WHERE EntRoleID = @entRoleId;

                UPDATE Act
                SET XMLData = @xml,
                    LastUpdateDT = @now
                WHERE ActID = @actId;
            ";

                        // Interpolating a null Nombre yields an empty string, so @names is never
                        // NULL.
                        var nombreConEnfoke = $"{pacienteBase.Nombre}";

                        cmd.Parameters.Add(new SqlParameter("@names", SqlDbType.NVarChar, 200)
                        { Value = nombreConEnfoke });
                        cmd.Parameters.Add(new SqlParameter("@fatherSurname", SqlDbType.NVarChar, 200) { Value = pacienteBase.Apellido ?? string.Empty });
                        cmd.Parameters.Add(new SqlParameter("@surNames", SqlDbType.NVarChar, 200) { Value = pacienteBase.Apellido ?? string.Empty });
                        cmd.Parameters.Add(new SqlParameter("@dob", SqlDbType.DateTime) { Value = (object)pacienteBase.FechaNacimiento ?? DBNull.Value });
                        cmd.Parameters.Add(new SqlParameter("@sex", SqlDbType.NVarChar, 200) { Value = pacienteBase.Genero ?? (object)DBNull.Value });
                        // Guid.Parse throws FormatException for an ID that is not a GUID. Because
                        // this runs inside the try, the transaction is rolled back before the
                        // exception propagates.
                        cmd.Parameters.Add(new SqlParameter("@entityId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(entityID) });

                        cmd.Parameters.Add(new SqlParameter("@xmlPatient", SqlDbType.NVarChar, -1)
                        { Value = xmlConsolidado ?? string.Empty });

                        cmd.Parameters.Add(new SqlParameter("@entRoleId", SqlDbType.Int) { Value = entRoleId });
                        cmd.Parameters.Add(new SqlParameter("@xml", SqlDbType.NVarChar) { Value = xmlDatosAct ?? string.Empty });
                        cmd.Parameters.Add(new SqlParameter("@now", SqlDbType.DateTime) { Value = now });
                        cmd.Parameters.Add(new SqlParameter("@actId", SqlDbType.UniqueIdentifier) { Value = Guid.Parse(actID) });

                        // The affected row count is not checked, so IDs that match no rows still
                        // commit and return true.
                        await cmd.ExecuteNonQueryAsync().ConfigureAwait(false);
                    }

                    tx.Commit();
                    return true;
                }
                catch
                {
                    tx.Rollback();
                    throw;
                }
            }

        }

        // --------------------------------------------------
        // MAPEO MICRO-SERVICIO
        // --------------------------------------------------
        private static IEnumerable<EnfokePatient> MapPacientes(string responseJson)
        {
            // Accepts either an object wrapping a "result" array or a bare array. Any other JSON
            // shape produces no patients.
            var token = JToken.Parse(responseJson);

            // Caso 1: response es objeto con "result"
            if (token is JObject obj)
            {
                // A "result" value that is missing or not an array yields an empty sequence. Array
                // items that are not objects are skipped by OfType.
                var arr = obj["result"] as JArray;
                if (arr != null)
                {
                    foreach (var jo in arr.OfType<JObject>())
                        yield return MapPaciente(jo);
                }

                yield break;
            }

            // Caso 2: response es array directo
            if (token is JArray arr2)
            {
                foreach (var jo in arr2.OfType<JObject>())
                    yield return MapPaciente(jo);
            }
        }

        private static EnfokePatient MapPaciente(JObject o)
        {
            // Each field tries the camelCase key first and then the PascalCase one. A missing
            // document type becomes 0, which is not a TipoDocumento value and therefore maps to
            // null.
            var tipo = o.Value<int?>("tipoDocumentoId") ?? o.Value<int?>("TipoDocumentoId") ?? 0;

            // mapea id -> "DNI" si sabés que tu servicio usa ese mapeo
            var tipoDocumentoStr = (tipo >= 0 && Enum.IsDefined(typeof(TipoDocumento), tipo))
                                   ? ((TipoDocumento)tipo).ToString()
                                   : null;

            // Each missing key becomes null. The document number goes through ToString, so a
            // numeric JSON value such as 30111222 becomes the string "30111222".
            return new EnfokePatient
            {
                EgesId = (int?)o["id"], // id del micro
                Nombre = o.Value<string>("nombre") ?? o.Value<string>("Nombre"),
                Apellido = o.Value<string>("apellido") ?? o.Value<string>("Apellido"),
                TipoDocumento = tipoDocumentoStr,
                NumeroDocumento = o["numeroDocumento"]?.ToString(),
                FechaNacimiento = o.Value<DateTime?>("fechaNacimiento"),
                Genero = o.Value<string>("sexo") ?? o.Value<string>("genero") ?? o.Value<string>("Genero"),
                Email = o.Value<string>("email") ?? o.Value<string>("Email"),
                Telefono = (o.Value<string>("telefono") ?? o.Value<string>("Telefono"))?.Trim(),
            };
        }


        /// <summary>
        /// Builds the ACT/DadosPessoais XML stored in Act.XMLData. Children that are null are
        /// dropped by XElement, so optional fields are omitted rather than written empty.
        /// </summary>
        private static string BuildDatosPersonalesXml(EnfokePatient p)
        {
            string sexoXml = null;

            if (!string.IsNullOrWhiteSpace(p.Genero))
            {
                var raw = p.Genero.Trim().ToUpperInvariant();

                // Si viene en otro formato que empiece con M/F también lo contemplamos
                if (raw.StartsWith("M")) sexoXml = "M";
                else if (raw.StartsWith("F")) sexoXml = "F";
                else sexoXml = p.Genero;
            }

            var datosPersonales = new XElement("DadosPessoais",

                p.EgesId.HasValue
            ? new XElement("EGESID", p.EgesId.Value)
            : null,

        new XElement("tipoDoc", p.TipoDocumento),
        new XElement("NumDoc", p.NumeroDocumento ?? string.Empty),


        new XElement("Names", p.Nombre ?? string.Empty),
        new XElement("SurNames", p.Apellido ?? string.Empty),

        p.FechaNacimiento.HasValue
            ? new XElement("DOB",
                p.FechaNacimiento.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
            : null,


        sexoXml != null
            ? new XElement("SEX", sexoXml)   // ← OBLIGATORIO
            : null,

        !string.IsNullOrWhiteSpace(p.Email)
            ? new XElement("Mail_BR", p.Email.Trim())
            : null,

        !string.IsNullOrWhiteSpace(p.Telefono)
            ? new XElement("TelefonesPart",
                new XElement("TelPac_Celular_NUM", p.Telefono.Trim()))
            : null

    );

            // DisableFormatting stores the XML as a single line without indentation.
            var xml = new XElement("ACT", datosPersonales);
            return xml.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Builds the consolidated XML for EntityRole from a string template. Text values are
        /// escaped with SecurityElement.Escape, and the indentation inside the template is stored
        /// as part of the value.
        /// </summary>
        private string BuildDatosPersonalesPacienteXml(EnfokePatient p)
        {
            return
        $@"<Paciente>
            <Nombre>{SecurityElement.Escape(p.Nombre ?? string.Empty)}</Nombre>
            <Apellido>{SecurityElement.Escape(p.Apellido ?? string.Empty)}</Apellido>
            <TipoDocumento>{SecurityElement.Escape(p.TipoDocumento ?? string.Empty)}</TipoDocumento>
            <NumeroDocumento>{SecurityElement.Escape(p.NumeroDocumento ?? string.Empty)}</NumeroDocumento>
            <FechaNacimiento>{(p.FechaNacimiento.HasValue ? p.FechaNacimiento.Value.ToString("o") : string.Empty)}</FechaNacimiento>
            <Genero>{SecurityElement.Escape(p.Genero ?? string.Empty)}</Genero>
            <Email>{SecurityElement.Escape(p.Email ?? string.Empty)}</Email>
            <Telefono>{SecurityElement.Escape(p.Telefono ?? string.Empty)}</Telefono>
            <EgesId>{(p.EgesId.HasValue ? p.EgesId.Value.ToString() : string.Empty)}</EgesId>
            </Paciente>";
        }
        // --------------------------------------------------
        // TYPES / INFRA
        // --------------------------------------------------
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };


        /// <summary>
        /// The service's in-memory patient shape, filled by MapPaciente, normalised in
        /// FetchAndPersistAsync and read by the comparison and XML builders.
        /// </summary>
        private sealed class EnfokePatient
        {
            /// <summary>
            /// Holds the remote "id", which is stored as EGESID in the Act XML and compared by
            /// EgesIdIgual.
            /// </summary>
            public int? EgesId { get; set; }
            public string Nombre { get; set; }
            public string Apellido { get; set; }
            public string TipoDocumento { get; set; }
            public string NumeroDocumento { get; set; }
            public DateTime? FechaNacimiento { get; set; }
            public string Genero { get; set; }
            public string Email { get; set; }
            public string Telefono { get; set; }
        }

        /// <summary>
        /// Only the codes 1, 3, 4 and 5 are defined. Any other remote code, 2 for example, maps to
        /// a null document type.
        /// </summary>
        public enum TipoDocumento : int
        {
            DNI = 1,
            LC = 3,          // libreta cívica
            LE = 4,          // libreta de enrolamiento
            PASAPORTE = 5

        }

    }
}
