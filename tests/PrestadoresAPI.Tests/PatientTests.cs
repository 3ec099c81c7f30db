using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PrestadoresAPI.Tests
{
    /// <summary>J06 patient master data and J07 latest declarations.</summary>
    [Collection("api")]
    public class PatientTests
    {
        private readonly Api api;

        public PatientTests(Api api) { this.api = api; }

        private static string Dni() => new Random().Next(10000000, 99999999).ToString();

        private async Task<string> UserToken()
        {
            string alias = "usr" + Guid.NewGuid().ToString("N").Substring(0, 8);
            api.CreateUser(alias, "clave1");
            return await api.Token(alias, "clave1");
        }

        private async Task<JToken> Json(HttpResponseMessage response)
        {
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, (int)response.StatusCode + " " + body);
            return JToken.Parse(body);
        }

        [Fact]
        public async Task PatientsAreCreatedReadSearchedAndUpdated()
        {
            string token = await UserToken(), dni = Dni(), surname = "Zq" + dni;
            var created = await api.CreatePatient(dni, surname);
            int id = (int)created["EntRoleID"];

            var patient = await Json(await api.Get("api/Patient/Get?EntRoleID=" + id, token));
            Assert.Equal(dni, (string)patient["Documentos"][0]["Value"]);
            Assert.Equal("Cobertura de prueba", (string)patient["Coberturas"][0]["Financiador"]["Description"]);
            Assert.Equal(dni + "@paciente.local", (string)patient["Email"]);
            Assert.Equal(dni, (string)patient["XMLData"]["ACT"]["DadosPessoais"]["NumDoc"]);

            int cobertura = (int)patient["Coberturas"][0]["FinanciadorID"];
            foreach (var query in new[] { "NroDoc=" + dni + "&TipoDoc=dni", "NroDoc=" + dni + "&Sexo=Fem", $"fullName=x&SurNames={surname}&Names=An",
                "IdCobertura=" + cobertura, "NroAfiliado=AF-" + dni, "NroDoc=" + dni + "&DOB=1990-02-03" })
                Assert.Equal(new[] { id }, (await Json(await api.Get("api/Patient/Search?" + query, null))).Select(p => (int)p["EntRoleID"]));
            foreach (var query in new[] { "NroDoc=" + dni + "&Sexo=M", $"fullName=x&SurNames={surname}&Names=Bea", "NroDoc=" + dni + "&DOB=1990-02-04" })
                Assert.Empty(await Json(await api.Get("api/Patient/Search?" + query, null)));
            Assert.Equal(HttpStatusCode.BadRequest, (await api.Get("api/Patient/Search?Names=Ana", null)).StatusCode);
            Assert.Single(await Json(await api.Get("api/Patient/SearchAnonymous?NroDoc=" + dni, null)));

            var put = await Json(await api.Send(HttpMethod.Put, "api/Patient/Put", token, new { EntRoleID = id, Names = "Ana María", SurNames = surname, Sexo = "F", DOB = "1990-02-03", Email = "nuevo@paciente.local" }));
            Assert.True((bool)put["success"]);
            patient = await Json(await api.Get("api/Patient/Get?EntRoleID=" + id, token));
            Assert.Equal(new[] { "Ana María", "nuevo@paciente.local", dni }, new[] { (string)patient["Names"], (string)patient["Email"], (string)patient["Documentos"][0]["Value"] });

            var found = await Json(await api.Send(HttpMethod.Post, "api/Patient/FindOrCreate", token, new { Documentos = new[] { new { Type = "DNI", Value = dni } } }));
            Assert.Equal(id, (int)found["EntRoleID"]);
            string other = Dni();
            var made = await Json(await api.Send(HttpMethod.Post, "api/Patient/FindOrCreate", token, new { Names = "Luis", SurNames = "Nuevo", Documentos = new[] { new { Type = "DNI", Value = other } }, Coberturas = new[] { new { FinanciadorID = cobertura } } }));
            Assert.Single(await Json(await api.Get("api/Patient/Search?NroDoc=" + other, null)));
            Assert.NotEqual(id, (int)made["EntRoleID"]);

            using (var db = api.Db())
                db.Execute("INSERT INTO EntityRelation (EntityID, RolID, EntityRelatedID, RolRelatedID, RelationType) VALUES (@a, 10, @b, 10, 'Familiar')", new { a = (string)created["EntityID"], b = (string)made["EntityID"] });
            var relations = await Json(await api.Get("api/Patient/GetPatientRelations?entityId=" + created["EntityID"], token));
            Assert.Equal((string)made["EntityID"], (string)relations.Single()["EntityRelatedID"], StringComparer.OrdinalIgnoreCase);
        }
    }
}
