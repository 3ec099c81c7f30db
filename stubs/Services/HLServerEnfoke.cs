// Stand-in for HLServer's Enfoke patient pull (HLSERVER:URI + obtenerPacientesEnfoke), used by the tests and the local start:
// POST /hlserver/obtenerPacientesEnfoke with Basic credentials and {nombre, apellido, tipoDocumento, numeroDocumento,
// fechaNacimiento, genero} answers {result:[...]}: the patients of data/enfoke-pacientes.json that match every criterion
// given (document number exactly, names as case-insensitive prefixes, gender by first letter, birth date by day).
using System.Text.Json.Nodes;

public static class HLServerEnfoke
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/hlserver/obtenerPacientesEnfoke", (HttpContext c) =>
        {
            if (!c.Request.Headers.Authorization.ToString().StartsWith("Basic ")) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var q = c.BodyJson();
            if (q == null) return Results.Json(new { error = "body" }, statusCode: 400);
            string Text(string f) => q[f]?.ToString().Trim() ?? "";
            bool Prefix(JsonNode p, string f, string v) => v == "" || (p[f]?.ToString() ?? "").StartsWith(v, StringComparison.OrdinalIgnoreCase);
            var doc = Text("numeroDocumento");
            var genero = Text("genero");
            var dob = DateTime.TryParse(Text("fechaNacimiento"), out var d) ? d.Date : (DateTime?)null;
            var found = Stub.DataJson("enfoke-pacientes.json").AsArray().Where(p =>
                (doc == "" || p["numeroDocumento"]?.ToString() == doc) && Prefix(p, "nombre", Text("nombre")) && Prefix(p, "apellido", Text("apellido")) &&
                (genero == "" || Prefix(p, "sexo", genero[..1])) &&
                (dob == null || (DateTime.TryParse(p["fechaNacimiento"]?.ToString(), out var pd) && pd.Date == dob)));
            return Results.Json(new JsonObject { ["result"] = new JsonArray(found.Select(p => p.DeepClone()).ToArray()) });
        });
    }
}
