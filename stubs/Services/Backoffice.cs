// Stand-in for the Backoffice's self-registration API (BACKOFFICE:URI), used by the tests and the local start:
// POST /backoffice/autoregistros/ingesta with X-Api-Key {nombre, apellido, dni, matTitNacional, matTitProvincial, eMail, passw, sexo}
// checks the key against data/backoffice.json (401), the required fields (400 AutoRegistro.DatosInvalidos) and the DNI, e-mail and
// licences against the professionals already there and those registered since (409 AutoRegistro.DatosDuplicados, the clashes in
// "detail" separated by ';'); otherwise keeps the registration and answers 201 {estado:"PendienteValidacion", id}.
using System.Text.Json.Nodes;

public static class Backoffice
{
    public static void Map(WebApplication app)
    {
        var conf = Stub.DataJson("backoffice.json");
        var registrados = conf["profesionales"].AsArray();
        app.MapPost("/backoffice/autoregistros/ingesta", (HttpContext c) =>
        {
            IResult Problem(int status, string title, string detail) => Results.Json(new { type = "about:blank", title, status, detail }, statusCode: status);
            if (!conf["apiKeys"].AsArray().Any(k => k.ToString() == c.Request.Headers["X-Api-Key"].ToString())) return Problem(401, "AutoRegistro.NoAutorizado", "X-Api-Key inválida");
            var r = c.BodyJson() as JsonObject;
            string S(JsonNode n, string f) => n?[f]?.ToString().Trim() ?? "";
            var faltan = new[] { "nombre", "apellido", "dni", "eMail", "passw" }.Where(f => S(r, f) == "").ToList();
            if (S(r, "matTitNacional") == "" && S(r, "matTitProvincial") == "") faltan.Add("matricula");
            if (faltan.Count > 0) return Problem(400, "AutoRegistro.DatosInvalidos", "Faltan: " + string.Join(", ", faltan));
            lock (registrados)
            {
                var choques = new[] { ("dni", "DNI"), ("eMail", "Email"), ("matTitNacional", "Matrícula nacional"), ("matTitProvincial", "Matrícula provincial") }
                    .Where(f => S(r, f.Item1) != "" && registrados.Any(p => string.Equals(S(p, f.Item1), S(r, f.Item1), StringComparison.OrdinalIgnoreCase)))
                    .Select(f => f.Item2 + " ya registrado").ToList();
                if (choques.Count > 0) return Problem(409, "AutoRegistro.DatosDuplicados", string.Join("; ", choques));
                var nuevo = (JsonObject)r.DeepClone();
                nuevo.Remove("passw");
                nuevo["id"] = registrados.Count + 1;
                registrados.Add(nuevo);
                return Results.Json(new { estado = "PendienteValidacion", id = registrados.Count }, statusCode: 201);
            }
        });
    }
}
