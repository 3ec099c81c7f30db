// Stand-in for the WhatsApp campaign API (WHATSAPP:BASEURL), used by the tests and the local start:
// POST /whatsapp/campanas?tipo_de_campana=&token=&id_proceso_calvevia=&campana_cod= {mensajes:[{numero_whatsapp, mensaje, ...}]}
// checks the token and the campaign against data/whatsapp-campanas.json (401 / 404), each number (549 + 10 digits, else 400),
// and answers {campana_id_creado}: a new id per campaign created. The messages stay readable through GET /_received?host=whatsapp.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public static class WhatsApp
{
    static int creadas;

    public static void Map(WebApplication app)
    {
        var conf = Stub.DataJson("whatsapp-campanas.json");
        app.MapPost("/whatsapp/campanas", (HttpContext c, string token, string campana_cod, int tipo_de_campana) =>
        {
            if (!conf["tokens"].AsArray().Any(t => t.ToString() == token)) return Results.Json(new { error = "token inválido" }, statusCode: 401);
            var campana = conf["campanas"].AsArray().FirstOrDefault(x => x["campana_cod"]?.ToString() == campana_cod && (int)x["tipo_de_campana"] == tipo_de_campana);
            if (campana == null) return Results.Json(new { error = "campaña inexistente" }, statusCode: 404);
            var mensajes = c.BodyJson()?["mensajes"]?.AsArray();
            if (mensajes == null || mensajes.Count == 0) return Results.Json(new { error = "sin mensajes" }, statusCode: 400);
            var malos = mensajes.Where(m => !Regex.IsMatch(m["numero_whatsapp"]?.ToString() ?? "", @"^549\d{10}$") || string.IsNullOrWhiteSpace(m["mensaje"]?.ToString())).ToList();
            if (malos.Count > 0) return Results.Json(new { error = "número o mensaje inválido: " + malos[0]["numero_whatsapp"] }, statusCode: 400);
            return Results.Json(new { campana_id_creado = $"{campana_cod}-{Interlocked.Increment(ref creadas)}", mensajes = mensajes.Count });
        });
    }
}
