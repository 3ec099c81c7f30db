// Stand-in for the CEP (Brazilian postcode) service behind CepUrl, used by the tests and the local start:
// GET /cep/consulta?nr_cep=NNNNNNNN with headers x-login/x-senha answers {sucesso, resultado:[...]} from data/cep.json
// (the addresses whose nr_cep matches, digits only); without credentials 401, with a CEP that is not 8 digits 400.
using System.Text.Json.Nodes;

public static class Cep
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/cep/consulta", (HttpContext c, string nr_cep) =>
        {
            if (string.IsNullOrEmpty(c.Request.Headers["x-login"]) || string.IsNullOrEmpty(c.Request.Headers["x-senha"]))
                return Results.Json(new { sucesso = false, mensagem = "credenciais ausentes" }, statusCode: 401);
            var cep = new string((nr_cep ?? "").Where(char.IsDigit).ToArray());
            if (cep.Length != 8) return Results.Json(new { sucesso = false, mensagem = "CEP inválido" }, statusCode: 400);
            var found = Stub.DataJson("cep.json").AsArray().Where(a => (string)a["nr_cep"] == cep).Select(a => a.DeepClone()).ToArray();
            return Results.Json(new JsonObject { ["sucesso"] = found.Length > 0, ["resultado"] = new JsonArray(found) });
        });
    }
}
