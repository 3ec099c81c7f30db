// Stand-in for Farmalink (prescriptions validated at pharmacies), reached through FarmalinkConfig.json, used by the tests
// and the local start: POST /farmalink/{zona}/recetas with Basic credentials and {Prestador,NroReceta,EsDiabetico,
// Paciente{...},Medicamentos[{Codigo,Nombre,Cantidad}]} → 200 {transaccion,zona,receta,items}; 401 without credentials,
// 400 without NroReceta or medicines. GET /_received?host=farmalink reads them back.
using System.Text.Json.Nodes;

public static class Farmalink
{
    static int n;

    public static void Map(WebApplication app)
    {
        app.MapPost("/farmalink/{zona}/recetas", (HttpContext c, string zona) =>
        {
            if (!c.Request.Headers.Authorization.ToString().StartsWith("Basic ")) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var b = c.BodyJson();
            var items = (b?["Medicamentos"] as JsonArray)?.Count ?? 0;
            if (string.IsNullOrEmpty((string)b?["NroReceta"]) || items == 0) return Results.Json(new { error = "NroReceta y Medicamentos son obligatorios" }, statusCode: 400);
            return Results.Json(new { transaccion = Interlocked.Increment(ref n), zona, receta = (string)b["NroReceta"], items });
        });
    }
}
