/*
 * Registers doctors and reads back their registration numbers. AltaMedicoAsync validates the
 * request, rejects an email already in use, and requires every given MN/MP to appear among the
 * hub's registrations for the DNI. It then writes the Entity, Usuario, Person and EntityRole rows
 * in one transaction on the shared context, and reports SKIPPED, CREATED or ERROR in its result
 * instead of throwing. The alias, password and registration-list helpers feed that insert.
 * GetMatriculasByEntRoleId reads the same profesional XML back and pairs types with numbers by
 * position.
 */
using AutoMapper;
using Dapper;
using Zenmevo.PrestadoresAPI.Clients;
using Zenmevo.PrestadoresAPI.Controllers.Acts;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.PrestadoresAPI.Services
{
    public class PrestadoresServices
    {
        /// <summary>
        /// The single context holds both the connection and the transaction used by
        /// AltaMedicoAsync, and the connection read by GetMatriculasByEntRoleId.
        /// </summary>
        private readonly DBContext webfeelDBContext;
        private readonly UsersRepository usersRepo;
        private readonly WebfeelRepository wfRepo;
        private readonly UsuarioService usuarioService;
        private readonly HubInteroperabilidadClient hub;

        public PrestadoresServices(DBContext webfeelDBContext)
        {
            this.webfeelDBContext = webfeelDBContext;
            this.usersRepo = new UsersRepository(webfeelDBContext);
            this.wfRepo = new WebfeelRepository(webfeelDBContext);
            this.usuarioService = new UsuarioService(webfeelDBContext);
            this.hub = new HubInteroperabilidadClient();
        }

        /// <summary>
        /// Each early exit returns a result with status and reason set, and the creation step
        /// reports exceptions as status ERROR, so callers check status rather than catching.
        /// </summary>
        public async Task<AltaMedicoResult> AltaMedicoAsync(AltaMedicoDto dto)
        {
            var result = new AltaMedicoResult();

            // Validación mínima
            if (string.IsNullOrWhiteSpace(dto.apellido) ||
                string.IsNullOrWhiteSpace(dto.nombre) ||
                dto.dni <= 0 ||
                string.IsNullOrWhiteSpace(dto.mail) ||
                (dto.mn == null && dto.mp == null))
            {
                result.status = "SKIPPED";
                result.reason = "Faltan campos obligatorios (apellido, nombre, dni, mail y al menos MN o MP)";
                return result;
            }

            // === 1) Mail existe? -> SKIPPED ===
            var existsMail = usersRepo.GetByAliasOrMail(dto.mail);
            // The existing user's EntityID and alias go back with the SKIPPED status, so the
            // caller can tell which account already holds the email.
            if (existsMail.Any())
            {
                result.entityId = existsMail.First().EntityID;
                result.username = existsMail.First().Alias;
                result.status = "SKIPPED";
                result.reason = "Mail ya existe";
                return result;
            }

            var resp = await hub.ObtenerPorDniAsync(dto.dni.ToString(CultureInfo.InvariantCulture));
            // A null response or a missing matriculas list becomes an empty set, so any MN or MP
            // given in the request then fails the check below.
            var items = resp?.matriculas?.Items ?? Enumerable.Empty<HubMatricula>();

            // Values are trimmed, blanks are dropped and lookups ignore case; for example, a hub
            // entry " 12345 " matches mn = 12345.
            var matriculasSisa = items
                .Select(m => (m.matricula ?? "").Trim())
                .Where(s => !string.IsNullOrEmpty(s))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // The int is compared through its plain digits, so a hub value with leading zeros,
            // such as "012345", would not match 12345.
            if (dto.mn != null && !matriculasSisa.Contains(dto.mn.ToString()))
            {
                result.status = "SKIPPED";
                result.reason = "MN no existe en SISA";
                return result;
            }
            if (dto.mp != null && !matriculasSisa.Contains(dto.mp.ToString()))
            {
                result.status = "SKIPPED";
                result.reason = "MP no existe en SISA";
                return result;
            }

            // === 2) Crear usuario médico (tu flujo) ===
            string entityId = Guid.NewGuid().ToString();
            // The plain password is kept so the CREATED result can return it; only the hash and
            // this value are handed to the Usuario below.
            string plainPwd = GenerarPassword(12);
            string hashed = SecurityService.HashPassword(plainPwd);
            var baseAlias = GenerarAliasBase(dto.nombre, dto.apellido);
            // The alias is found before BeginTransaction, so its uniqueness check runs outside the
            // transaction that inserts the user.
            string userName = await GenerarAliasUnicoAsync(baseAlias);

            try
            {
                // Every insert below passes webfeelDBContext.Transaction, and nothing is committed
                // until all four rows are written.
                webfeelDBContext.BeginTransaction();

                // These locals shadow the fields of the same names; they are new instances built
                // on the same context after the transaction starts.
                var webfeelRepository = new WebfeelRepository(webfeelDBContext);
                var usuarioService = new UsuarioService(webfeelDBContext);

                // 2.a) Entity
                webfeelDBContext.Connection.Execute(
                    "INSERT INTO Entity (EntityID, CreationDate) VALUES (@EntityID, GETDATE())",
                    new { EntityID = entityId },
                    transaction: webfeelDBContext.Transaction
                );

                // 2.b) Usuario
                var usuario = new Usuario
                {
                    EntityID = entityId,
                    Email = dto.mail,
                    Alias = userName,
                    Clave = plainPwd,
                    HashedPassword = hashed
                };
                usuarioService.CrearUsuario(usuario);

                // 2.c) Person
                webfeelDBContext.Connection.Execute(@"
            INSERT INTO [dbo].[Person] ([EntityID],[Names],[SurNames],[DOB],[Sex])
            VALUES (@EntityID,@Names,@SurNames,NULL,NULL)",
                    new { EntityID = entityId, Names = (dto.nombre ?? "").ToUpperInvariant(), SurNames = (dto.apellido ?? "").ToUpperInvariant() },
                    transaction: webfeelDBContext.Transaction
                );

                string tiposXml = TiposMatriculaXml(dto.mn, dto.mp);   // "Nacional" / "Provincial" / "Nacional;Provincial"
                string numerosXml = NumerosMatriculaXml(dto.mn, dto.mp);  // "12345" / "8998" / "12345;8998"

                // 2.d) EntityRole (RoleID = 403)
                webfeelRepository.EntityRoles.Insert(new EntityRole
                {
                    RoleID = (int)Roles.Profesional,
                    EntityID = entityId,
                    ConsolidatedXml = $"<Profesional><Tipo_Matricula>{tiposXml}</Tipo_Matricula>" +
                                                      $"<Nro_Matricula>{numerosXml}</Nro_Matricula>" +
                                                      $"<DNI>{dto.dni}</DNI></Profesional>"
                });

                // This point is reached only after the Entity, Usuario, Person and EntityRole
                // writes succeed; an exception in any of them goes to the catch and nothing is
                // committed.
                webfeelDBContext.CommitTransaction();

                result.status = "CREATED";
                result.entityId = entityId;
                result.username = userName;
                result.plainPassword = plainPwd;
                return result;
            }
            catch (Exception ex)
            {
                // Transaction?. covers a failure before any transaction exists, and a rollback
                // error is swallowed so the original exception's message is what gets reported.
                try { webfeelDBContext.Transaction?.Rollback(); } catch { }
                result.status = "ERROR";
                result.reason = ex.Message;
                return result;
            }
        }

        /// <summary>
        /// Tries the base alias first, then appends a counter from 0: if "jperez" and "jperez0" are
        /// taken, the result is "jperez1". The lookups are synchronous and wrapped with
        /// Task.FromResult.
        /// </summary>
        private async Task<string> GenerarAliasUnicoAsync(string baseAlias)
        {
            var alias = baseAlias;
            var contador = 0;
            while (usersRepo.GetByAlias(alias).Any())
            {
                alias = $"{baseAlias}{contador}";
                contador++;
            }
            return await Task.FromResult(alias);
        }

        /// <summary>
        /// Takes the lowercase first letter of each name word plus the lowercase surname without
        /// spaces, then strips accents: "Juan Carlos" and "De la Peña" give "jc" + "delapena" =
        /// "jcdelapena".
        /// </summary>
        private string GenerarAliasBase(string nombre, string apellido)
        {
            var palabrasNombre = (nombre ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var iniciales = string.Join("", palabrasNombre.Select(n => n.Substring(0, 1).ToLowerInvariant()));
            var apellidoLimpio = QuitarAcentosYNoAlfa((apellido ?? "").ToLowerInvariant().Replace(" ", ""));
            return QuitarAcentosYNoAlfa(iniciales + apellidoLimpio);
        }

        /// <summary>
        /// Decomposes to FormD so accents become separate non-spacing marks, drops them, and keeps
        /// only letters, digits and '_': "Peña" gives "Pena" and "O'Brien" gives "OBrien". Null or
        /// whitespace input returns "".
        /// </summary>
        private static string QuitarAcentosYNoAlfa(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "";

            var normalized = input.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                var cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.NonSpacingMark) continue;
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
            }
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

        /// <summary>
        /// Nacional is always listed before Provincial, the same order NumerosMatriculaXml uses, so
        /// entry i of both lists describes the same registration; mn = 12345 and mp = 8998 give
        /// "Nacional;Provincial".
        /// </summary>
        private string TiposMatriculaXml(int? mn, int? mp)
        {
            var tipos = new List<string>();
            if (mn.HasValue) tipos.Add("Nacional");
            if (mp.HasValue) tipos.Add("Provincial");
            return string.Join(";", tipos);
        }

        /// <summary>
        /// Its order must match TiposMatriculaXml, because GetMatriculasByEntRoleId pairs the two
        /// lists by index; mn = 12345 and mp = 8998 give "12345;8998".
        /// </summary>
        private string NumerosMatriculaXml(int? mn, int? mp)
        {
            var nros = new List<string>();
            if (mn.HasValue) nros.Add(mn.Value.ToString());
            if (mp.HasValue) nros.Add(mp.Value.ToString());
            return string.Join(";", nros);
        }

        /// <summary>
        /// Each random byte picks a character by modulo, and positions 0 to 3 are then overwritten
        /// with one lowercase letter, one uppercase letter, one digit and one symbol. Length must
        /// therefore be at least 4. The sets leave out l, I, O, 0 and 1. Example: data[2] = 10
        /// gives "23456789"[10 % 8] = '4'.
        /// </summary>
        private string GenerarPassword(int length = 12)
        {
            // Letras y números y símbolos
            const string chars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789!@#$%^&*?_+-";

            var rng = new RNGCryptoServiceProvider();
            var data = new byte[length];
            rng.GetBytes(data);

            var result = new char[length];
            for (int i = 0; i < length; i++)
                result[i] = chars[data[i] % chars.Length];

            // Asegurar al menos 1 may, 1 min, 1 nro y 1 especial
            result[0] = "abcdefghijkmnopqrstuvwxyz"[data[0] % "abcdefghijkmnopqrstuvwxyz".Length];
            result[1] = "ABCDEFGHJKLMNPQRSTUVWXYZ"[data[1] % "ABCDEFGHJKLMNPQRSTUVWXYZ".Length];
            result[2] = "23456789"[data[2] % "23456789".Length];
            result[3] = "!@#$%^&*?_+-"[data[3] % "!@#$%^&*?_+-".Length];

            return new string(result);
        }

        /// <summary>
        /// Resolves the EntityID that owns the given EntRoleID, then reads that entity's RoleID 403
        /// row. Missing rows, blank XML or no complete type/number pair all return an empty array.
        /// </summary>
        public MatriculaInfo[] GetMatriculasByEntRoleId(int entRoleID)
        {
            // 1) Traer ConsolidatedXML del profesional (EntRole/EntityRole con RoleId=403)
            string? xml = null;

            using (var cmd = webfeelDBContext.Connection.CreateCommand())
            {
                cmd.CommandText = @"
                    SELECT TOP 1 ConsolidatedXML
                    FROM EntityRole
                    WHERE EntityID = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @entRoleID)
                      AND RoleID = 403";
                cmd.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entRoleID", System.Data.SqlDbType.Int) { Value = entRoleID });

                // The connection is opened only if it isn't already open, and this method leaves
                // it open afterwards.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                    webfeelDBContext.Connection.Open();

                using var rd = cmd.ExecuteReader();
                if (rd.Read())
                    xml = rd.IsDBNull(0) ? null : rd.GetString(0);
            }

            if (string.IsNullOrWhiteSpace(xml))
                return Array.Empty<MatriculaInfo>();

            // 2) Parsear XML
            var profNode = XElement.Parse(xml);
            // XPath is relative to the root element; a missing element yields null, which
            // SplitList turns into an empty list.
            string? tipoStr = profNode.XPathSelectElement("Tipo_Matricula")?.Value;
            string? numeroStr = profNode.XPathSelectElement("Nro_Matricula")?.Value;
            // The same IdProfesionalEges value, or null if the element is absent, is copied into
            // every returned entry; the XML written by AltaMedicoAsync has no such element.
            string idProfesionalEGES = profNode.XPathSelectElement("IdProfesionalEges")?.Value;

            // 3) Splitear por ';'
            var tipos = SplitList(tipoStr);
            var numeros = SplitList(numeroStr);
            // Extra entries in the longer list are dropped: "Nacional;Provincial" with "12345"
            // gives a single Nacional/12345 entry.
            int count = Math.Min(tipos.Length, numeros.Length);
            if (count == 0)
                return Array.Empty<MatriculaInfo>();

            // 4) Alinear por índice: tipos[i] corresponde a numeros[i]
            var arr = new MatriculaInfo[count];
            for (int i = 0; i < count; i++)
                arr[i] = new MatriculaInfo
                {
                    TipoMatricula = tipos[i],
                    Matricula = numeros[i],
                    DerivanteId = idProfesionalEGES
                };

            return arr;
        }

        /// <summary>
        /// Splits on ';', trims each entry and drops empty ones: "12345; ;8998" gives ["12345",
        /// "8998"]; null or whitespace gives an empty array.
        /// </summary>
        private static string[] SplitList(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return Array.Empty<string>();
            return value
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToArray();
        }

        // POCO simple de salida
        public sealed class MatriculaInfo
        {
            public string TipoMatricula { get; set; }  // Nacional / Provincial
            public string Matricula { get; set; }  // ej 107408 / 8998
            /// <summary>
            /// Filled from the IdProfesionalEges element of the profesional XML.
            /// </summary>
            public string DerivanteId { get; set; }
        }
    }
}
