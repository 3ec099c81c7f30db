// Stand-in for HLServer's imaging WebApi (HLSERVER:URI), used by the tests and the local start:
// POST /hlserver/obtenerDerivacionesEnfoke {startDate, endDate, docMatNac, docMatProv, pacEgeId, derivante_id, rows, page} (Basic)
//   answers {result:[{turnos:[...]}], pac_autoriza_inf_electronico} with the patient's studies of data/hlserver-estudios.json
//   in the date range that the doctor (by national or provincial licence, or derivante id) referred, one page of them.
// POST /hlserver/queryDataSecure {UserName, LoginPassword, tags:[{Tag, Value}]} (Basic) answers {result:[[value of each tag
//   asked, in the order asked]]} for the studies matching every tag given (a trailing '*' matches a prefix).
// POST /hlserver/encryptQSSecure {UserName, LoginPassword, usados} answers {Token, ExpiryDate}: the query string signed
//   (base64url of it, '.', HMAC-SHA256 of it with the stand-in's key), so a test can read back what the token opens.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

public static class HLServerImagenes
{
    static readonly Dictionary<string, string> tags = new()
    {
        ["00100020"] = "patientId", ["00080050"] = "accession", ["0020000D"] = "studyUid",
        ["00080061"] = "modality", ["00080020"] = "fecha", ["00081030"] = "descripcion",
    };

    static string S(JsonNode n, string f) => n?[f]?.ToString() ?? "";
    static IResult Error(int status, string msg) => Results.Json(new { error = msg }, statusCode: status);
    static JsonNode Login(HttpContext c, bool basic)
    {
        var q = c.BodyJson();
        if (basic && !c.Request.Headers.Authorization.ToString().StartsWith("Basic ")) return null;
        return q != null && (basic || (S(q, "UserName") != "" && S(q, "LoginPassword") != "")) ? q : null;
    }

    public static void Map(WebApplication app)
    {
        var pacientes = Stub.DataJson("hlserver-estudios.json").AsArray();
        app.MapPost("/hlserver/obtenerDerivacionesEnfoke", (HttpContext c) =>
        {
            var q = Login(c, true);
            if (q == null) return Error(401, "unauthorized");
            var p = pacientes.FirstOrDefault(x => S(x, "egesId") == S(q, "pacEgeId") && S(q, "pacEgeId") != "");
            var desde = DateTime.Parse(S(q, "startDate")); var hasta = DateTime.Parse(S(q, "endDate"));
            string[] medico = { S(q, "docMatNac"), S(q, "docMatProv"), S(q, "derivante_id") };
            int rows = (int?)q["rows"] ?? 50, page = (int?)q["page"] ?? 0;
            var turnos = (p?["estudios"]?.AsArray() ?? new JsonArray()).Where(e =>
                DateTime.Parse(S(e, "fecha")) is var f && f >= desde && f <= hasta.AddDays(1) &&
                medico.Any(m => m != "" && (m == S(e["derivante"], "matricula") || m == S(e["derivante"], "id"))))
                .Skip(rows * page).Take(rows).Select(e => (JsonNode)new JsonObject
                {
                    ["numeroProtocolo"] = S(e, "protocolo"), ["fechaEstudio"] = S(e, "fecha"), ["inhibido"] = (bool?)e["inhibido"] ?? false,
                    ["servicio"] = new JsonObject { ["descripcion"] = S(e, "descripcion") },
                    ["derivante"] = new JsonObject { ["nombre"] = S(e["derivante"], "nombre"), ["apellido"] = S(e["derivante"], "apellido") },
                }).ToArray();
            return Results.Json(new JsonObject
            {
                ["result"] = new JsonArray(new JsonObject { ["pacEgeId"] = S(q, "pacEgeId"), ["turnos"] = new JsonArray(turnos) }),
                ["pac_autoriza_inf_electronico"] = (bool?)p?["autorizaInfElectronico"] ?? false,
            });
        });
        app.MapPost("/hlserver/queryDataSecure", (HttpContext c) =>
        {
            var q = Login(c, true);
            if (q == null || S(q, "UserName") == "") return Error(401, "unauthorized");
            var pedidos = q["tags"]?.AsArray().Select(t => (campo: tags.GetValueOrDefault(S(t, "Tag")), valor: S(t, "Value"))).ToList() ?? new();
            if (pedidos.Any(t => t.campo == null)) return Error(400, "tag desconocido");
            var filas = pacientes.SelectMany(p => p["estudios"].AsArray().Select(e => new Dictionary<string, string>
            {
                ["patientId"] = S(p, "dni"), ["accession"] = S(e, "accession"), ["studyUid"] = S(e, "protocolo"),
                ["modality"] = S(e, "modalidad"), ["fecha"] = S(e, "fecha").Replace("-", ""), ["descripcion"] = S(e, "descripcion"),
            })).Where(f => pedidos.All(t => t.valor == "" || (t.valor.EndsWith('*') ? f[t.campo].StartsWith(t.valor.TrimEnd('*')) : f[t.campo] == t.valor)));
            return Results.Json(new JsonObject { ["result"] = new JsonArray(filas.Select(f => (JsonNode)new JsonArray(pedidos.Select(t => (JsonNode)f[t.campo]).ToArray())).ToArray()) });
        });
        app.MapPost("/hlserver/encryptQSSecure", (HttpContext c) =>
        {
            var q = Login(c, false);
            if (q == null) return Error(401, "unauthorized");
            var qs = S(q, "usados");
            if (!qs.Contains("patient_id=")) return Error(400, "usados sin patient_id");
            string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var firma = HMACSHA256.HashData(Encoding.UTF8.GetBytes("hlserver-standin"), Encoding.UTF8.GetBytes(qs));
            return Results.Json(new { Token = B64(Encoding.UTF8.GetBytes(qs)) + "." + B64(firma), ExpiryDate = DateTime.Today.AddMonths(3).ToString("yyyy-MM-dd") });
        });
    }
}
