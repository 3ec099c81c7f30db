/*
 * Drives the account endpoints over HTTP through the shared Api fixture, then checks the rows they
 * leave with Dapper queries against the same database. Post sends anonymous JSON. Ok asserts a
 * success status and parses the body, and AssertBadRequest checks for a 400 with a message
 * fragment. Tests that need a caller get a bearer token from the fixture. Every alias, surname and
 * code comes from Unique, because all classes in the collection share one server and one database
 * that are never cleared between tests.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static PrestadoresAPI.Tests.Api;

namespace PrestadoresAPI.Tests
{
    /// <summary>AccountController — users, web users and agendables registered anonymously, password change, the logged user.</summary>
    [Collection("api")]
    public class AccountTests
    {
        /// <summary>
        /// Injected by xunit from the api collection, so every test class in that collection sees
        /// the same instance, server and data.
        /// </summary>
        private readonly Api api;

        public AccountTests(Api api) { this.api = api; }

        /// <summary>
        /// No Authorization header is sent, and a null body is serialized as the JSON literal null.
        /// </summary>
        private Task<HttpResponseMessage> Post(string path, object body = null) =>
            api.Http.PostAsync(path, new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));

        /// <summary>
        /// A failing assertion carries the status code and the body, which is where the API
        /// explains a refusal. An empty body yields null rather than a parse error.
        /// </summary>
        private static async Task<JToken> Ok(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + ": " + body);
            return body.Length == 0 ? null : JToken.Parse(body);
        }

        /// <summary>
        /// Only checks that the message appears somewhere in the raw body, so it works whatever
        /// shape the error JSON has.
        /// </summary>
        private static async Task AssertBadRequest(string message, HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains(message, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task RegisteredUserLogsInAndSeesItsNameAndClaims()
        {
            string alias = Unique("usr");
            var usuario = await Ok(await Post("api/Account/RegisterUsuario",
                new { Alias = alias, Clave = "clave123", Email = alias + "@test.local", Names = "Ana", SurNames = "Paz", DOB = "1980-02-03", Sexo = "F" }));
            string entityId = (string)usuario["EntityID"];
            // The stored password must not come back in the registration answer.
            Assert.Null((string)usuario["Clave"]);
            // The names and Sexo sent end up in Person, with Sexo in the Sex column.
            using (var db = api.Db())
                Assert.Equal(("Ana", "Paz", "F"), db.QuerySingle<(string, string, string)>("SELECT Names, SurNames, Sex FROM Person WHERE EntityID = @entityId", new { entityId }));

            string token = await api.Token(alias, "clave123", "PrestadoresApp");
            Assert.Equal(alias, (string)await Ok(await api.Get("api/Account/GetLoggedUserName", token)));
            var claims = (JObject)await Ok(await api.Get("api/Account/GetClaims", token));
            Assert.Equal(entityId, (string)claims["EntityID"]);
            // The standard .NET name claim type carries the alias.
            Assert.Equal(alias, (string)claims["http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name"]);
        }

        [Fact]
        public async Task RegisterUsuarioKeepsAnExistingPersonAndAliasesAreUnique()
        {
            // The entity and person are inserted directly so that the registration can point at an
            // existing EntityID.
            string entityId = Guid.NewGuid().ToString(), alias = Unique("usr"), web = Unique("web");
            using (var db = api.Db())
            {
                db.Execute("INSERT INTO Entity (EntityID) VALUES (@entityId)", new { entityId });
                db.Execute("INSERT INTO Person (EntityID, Names, SurNames, Sex, DOB) VALUES (@entityId, 'Eva', 'Sosa', 'F', '1970-01-02')", new { entityId });
            }
            var registro = new { EntityID = entityId, Alias = alias, Clave = "clave123", Names = "Otro" };
            // Registering against an existing EntityID needs a logged caller. Anonymously it is
            // refused with 401, while the same body with any user's token passes.
            Assert.Equal(HttpStatusCode.Unauthorized, (await Post("api/Account/RegisterUsuario", registro)).StatusCode);
            var usuario = await Ok(await api.Send(HttpMethod.Post, "api/Account/RegisterUsuario", await api.UserToken(), registro));
            // The existing person's names win over the Names sent ("Otro"), both in the answer and
            // in the table.
            Assert.Equal(("Eva", "Sosa"), ((string)usuario["Names"], (string)usuario["SurNames"]));
            using (var db = api.Db())
                Assert.Equal("Eva", db.QuerySingle<string>("SELECT Names FROM Person WHERE EntityID = @entityId", new { entityId }));

            // a portal web user: its own person, logs in through the patients' app only
            var usuarioWeb = await Ok(await Post("api/Account/RegisterUsuarioWeb", new { Alias = web, Clave = "clave456", Celular = "1155550000", Names = "Web" }));
            // The phone number is kept in the XML of the entity's role 999 row, not in Person.
            using (var db = api.Db())
                Assert.Contains("<Celular>1155550000</Celular>", db.QuerySingle<string>("SELECT CAST(ConsolidatedXML AS nvarchar(max)) FROM EntityRole WHERE EntityID = @id AND RoleID = 999", new { id = (string)usuarioWeb["EntityID"] }));
            // A web user can take a token for the PacientesApp client, while the PrestadoresApp
            // client refuses it with 400.
            await api.Token(web, "clave456", "PacientesApp");
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(web, "clave456", "PrestadoresApp")).StatusCode);

            // Aliases are unique across both kinds of user: each endpoint refuses an alias already
            // taken by either.
            foreach (var (path, taken) in new[] { ("RegisterUsuario", alias), ("RegisterUsuario", web), ("RegisterUsuarioWeb", alias) })
                await AssertBadRequest("El usuario ya existe.", await Post("api/Account/" + path, new { Alias = taken, Clave = "x" }));
            // Without an Alias the web registration is refused with the missing-data message
            // instead.
            await AssertBadRequest("Faltan completar datos obligatorios.", await Post("api/Account/RegisterUsuarioWeb", new { Clave = "x" }));
        }

        [Fact]
        public async Task ChangePasswordChecksTheCurrentOne()
        {
            string alias = Unique("usr");
            api.CreateUser(alias, "vieja123");
            // The user goes in the query string and the passwords in the body. A wrong current
            // password gives the same message as a failed login.
            await AssertBadRequest("The user name or password is incorrect.",
                await Post($"api/Account/ChangePassword?user={alias}", new { currentPassword = "mala", newPassword = "nueva456" }));

            await Ok(await Post($"api/Account/ChangePassword?user={alias}", new { currentPassword = "vieja123", newPassword = "nueva456" }));
            // After the change only the new password logs in.
            await api.Token(alias, "nueva456");
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(alias, "vieja123")).StatusCode);

            string sinClave = Unique("usr"), entityId = Guid.NewGuid().ToString();
            // A role 998 row whose XML has an alias but no Clave, with no Entity or Person rows
            // behind it.
            using (var db = api.Db())
                db.Execute("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML) VALUES (@entityId, 998, @xml)", new { entityId, xml = $"<Usuario><Alias>{sinClave}</Alias></Usuario>" });
            // With no stored password no current password matches, so the change is refused and
            // the new password never becomes usable.
            await AssertBadRequest("The user name or password is incorrect.",
                await Post($"api/Account/ChangePassword?user={sinClave}", new { currentPassword = "cualquiera", newPassword = "primera1" }));
            Assert.Equal(HttpStatusCode.BadRequest, (await api.PostToken(sinClave, "primera1")).StatusCode);
        }

        /// <summary>
        /// Body for the RegisterAgendable endpoints. A null alias sends no Usuario, so only the
        /// agendable is registered. The surname is unique because the company created for the
        /// agendable is named after it. sedeJson is parsed into a JArray so that the sites go out
        /// as a JSON array, not a quoted string.
        /// </summary>
        private static object Agendable(string alias, string sedeJson, object extraInfo = null) => new
        {
            Usuario = alias == null ? null : new { Alias = alias, Clave = "clave123" },
            Agendable = new { Names = "Luis", SurNames = Unique("Diaz"), DOB = "1975-03-02", Sexo = "M", MatriculaTipo = "Nacional", MatriculaNro = "1234", ExtraInfo = extraInfo },
            Sedes = JArray.Parse(sedeJson)
        };

        /// <summary>
        /// sql is the table plus its WHERE clause, appended after SELECT COUNT(*) FROM.
        /// </summary>
        private static int Count(System.Data.IDbConnection db, string sql, object param) => db.ExecuteScalar<int>("SELECT COUNT(*) FROM " + sql, param);

        [Fact]
        public async Task RegisterAgendableCreatesRolesSiteAndCompanyAndReusesAnExistingSite()
        {
            string alias = Unique("med");
            var agendable = await Ok(await Post("api/Account/RegisterAgendable", Agendable(alias, "[{ Description: 'Sede Norte', Domicilio: { Direccion: 'Av. 1', Localidad: 'CABA' } }]")));
            string entityId = (string)agendable["EntityID"];
            string empresa, sede;
            using (var db = api.Db())
            {
                // An agendable that also registers a user gets three roles on one entity: 200, 403
                // and 998, listed in RoleID order.
                Assert.Equal(new[] { 200, 403, 998 }, db.Query<int>("SELECT RoleID FROM EntityRole WHERE EntityID = @entityId ORDER BY RoleID", new { entityId }));
                Assert.Contains("<Nro_Matricula>1234</Nro_Matricula>", db.QuerySingle<string>("SELECT CAST(ConsolidatedXML AS nvarchar(max)) FROM EntityRole WHERE EntityID = @entityId AND RoleID = 403", new { entityId }));
                // The company is the entity on the other side of the SedeAgendable relation, found
                // through its role 995.
                empresa = db.QuerySingle<string>("SELECT EntityID FROM EntityRelation WHERE EntityRelatedID = @entityId AND RelationType = 'SedeAgendable' AND RolID = 995", new { entityId });
                // The company's role XML holds only a Description built from the agendable's
                // names, checked by stripping the wrapper tags. For example, the surname
                // Diaz1a2b3c4d gives Luis Diaz1a2b3c4d.
                Assert.Equal("Luis " + (string)agendable["SurNames"], db.QuerySingle<string>("SELECT CAST(ConsolidatedXML AS nvarchar(max)) FROM EntityRole WHERE EntityID = @empresa AND RoleID = 995", new { empresa }).Replace("<Empresa><Description>", "").Replace("</Description></Empresa>", ""));
                // The new site hangs from the company through InstanciaSede, and the address sent
                // under Domicilio is kept in the site's role 994 XML.
                sede = db.QuerySingle<string>("SELECT EntityRelatedID FROM EntityRelation WHERE EntityID = @empresa AND RelationType = 'InstanciaSede'", new { empresa });
                Assert.Contains("<Domicilio><Direccion>Av. 1</Direccion><Localidad>CABA</Localidad></Domicilio>", db.QuerySingle<string>("SELECT CAST(ConsolidatedXML AS nvarchar(max)) FROM EntityRole WHERE EntityID = @sede AND RoleID = 994", new { sede }));
                // The registering user also gets permission on the company, exactly once.
                Assert.Equal(1, Count(db, "EntityRelation WHERE EntityID = @empresa AND EntityRelatedID = @entityId AND RelationType = 'UsuarioPermisoEmpresa'", new { empresa, entityId }));
            }
            string token = await api.Token(alias, "clave123");
            // The Empresas claim is itself a JSON array held in a string, so it is parsed a second
            // time.
            Assert.Equal(new[] { empresa }, JsonConvert.DeserializeObject<string[]>((string)(await Ok(await api.Get("api/Account/GetClaims", token)))["Empresas"]));

            // a second agendable in the same site (by its EntRoleID) joins the same company
            int sedeRole;
            using (var db = api.Db())
                sedeRole = db.QuerySingle<int>("SELECT EntRoleID FROM EntityRole WHERE EntityID = @sede AND RoleID = 994", new { sede });
            // A site given by EntRoleID is reused: the registration adds one more SedeAgendable
            // link to that site's existing company.
            var otro = await Ok(await Post("api/Account/RegisterAgendable", Agendable(null, $"[{{ EntRoleID: {sedeRole} }}]")));
            using (var db = api.Db())
                Assert.Equal(1, Count(db, "EntityRelation WHERE EntityID = @empresa AND EntityRelatedID = @id AND RelationType = 'SedeAgendable'", new { empresa, id = (string)otro["EntityID"] }));

            // a site of no company yet gets a new one
            string suelta = Guid.NewGuid().ToString();
            // CreateRole gives a site with no InstanciaSede relation, so this registration has to
            // create a company for it.
            await Ok(await Post("api/Account/RegisterAgendable", Agendable(null, $"[{{ EntRoleID: {api.CreateRole(994, entityId: suelta)} }}]")));
            using (var db = api.Db())
                Assert.Equal(1, Count(db, "EntityRelation WHERE EntityRelatedID = @suelta AND RelationType = 'InstanciaSede'", new { suelta }));

            // The alias from the first registration is refused for agendables too.
            await AssertBadRequest("El usuario ya existe.", await Post("api/Account/RegisterAgendable", Agendable(alias, "[{ Description: 'Otra' }]")));
            // An empty Sedes array is rejected by both registration endpoints.
            foreach (var path in new[] { "RegisterAgendable", "RegisterAgendableFromExternal" })
                await AssertBadRequest("Los parámetros son incorrectos.", await Post("api/Account/" + path, Agendable(Unique("med"), "[]")));
        }

        [Fact]
        public async Task RegisterAgendableFromExternalLinksTheO2KCodesOnce()
        {
            string alias = Unique("fen"), codigo = Unique("P"), sedeCodigo = Unique("S");
            // The agendable's ExtraInfo and its site each carry an ExternalID, with a new code on
            // each run.
            var body = JObject.FromObject(Agendable(alias, $"[{{ Description: 'Sede O2K', ExternalID: '{sedeCodigo}' }}]", new { ExternalID = codigo }));
            var agendable = await Ok(await Post("api/Account/RegisterAgendableFromExternal", body));
            // A login with this client id, username x and cod_prestador set to the agendable's
            // code must succeed, which shows that the code is linked to the registered agendable.
            await api.Token("x", "clave123", "FenrolorPrestadoresWeb", codigo);
            // The site code is stored as XMLData on exactly one SistemaExternoSede relation from
            // the fixed external-system entity with role 701.
            using (var db = api.Db())
                Assert.Equal(1, Count(db, "EntityRelation WHERE EntityID = 'O2K' AND RolID = 701 AND RelationType = 'SistemaExternoSede' AND CAST(XMLData AS nvarchar(max)) = @xml",
                    new { xml = $"<EntityRelation><ExternalID>{sedeCodigo}</ExternalID></EntityRelation>" }));

            // sent again with its EntityID: person, user, roles, site, company and links are all found, nothing is added
            const string rows = "(SELECT COUNT(*) FROM EntityRole) + (SELECT COUNT(*) FROM EntityRelation) + (SELECT COUNT(*) FROM Person)";
            int before;
            using (var db = api.Db())
                before = db.ExecuteScalar<int>("SELECT " + rows);
            // Resending with the agendable's EntityID must find everything already made, and a new
            // EntityID for the user adds no rows either.
            body["Agendable"]["EntityID"] = agendable["EntityID"];
            body["Usuario"]["EntityID"] = Guid.NewGuid().ToString();
            await Ok(await Post("api/Account/RegisterAgendableFromExternal", body));
            using (var db = api.Db())
                Assert.Equal(before, db.ExecuteScalar<int>("SELECT " + rows));

            // a site that O2K knows but of no company yet gets a new one
            string suelta = Guid.NewGuid().ToString(), sueltaCodigo = Unique("S");
            // A site known to the external system by its code, inserted by hand without a company.
            api.CreateRole(994, entityId: suelta);
            using (var db = api.Db())
                db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType, XMLData) VALUES ('O2K', 701, @suelta, 994, 'SistemaExternoSede', @xml)",
                    new { suelta, xml = $"<EntityRelation><ExternalID>{sueltaCodigo}</ExternalID></EntityRelation>" });
            // The site is found by its ExternalID alone and, having no company, gets one through a
            // new InstanciaSede relation.
            await Ok(await Post("api/Account/RegisterAgendableFromExternal", Agendable(null, $"[{{ Description: 'Suelta', ExternalID: '{sueltaCodigo}' }}]")));
            using (var db = api.Db())
                Assert.Equal(1, Count(db, "EntityRelation WHERE EntityRelatedID = @suelta AND RelationType = 'InstanciaSede'", new { suelta }));
        }
    }
}
