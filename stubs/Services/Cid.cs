// Stand-in for the CID provider (digital informed consent, CID.RemoteAddress): the action executions (mail, SMS ...) of each
// consent case, read by case or by the patient's access code, and the retry of a failed one. Cases come from data/cid.json;
// a retry queues the execution again (Pending, one more attempt) in this process' copy.
//   GET  /cid/api/action-executions?caseId=X | ?accessCode=Y    GET /cid/api/action-executions/{id}
//   POST /cid/api/action-executions/retry  {"ActionExecutionId": "..."}   (409 unless it Failed)
using System.Text.Json.Nodes;

public static class Cid
{
    static List<JsonObject> executions;

    public static void Map(WebApplication app)
    {
        executions = Stub.DataJson("cid.json")["cases"].AsArray().SelectMany(c => c["executions"].AsArray().Select(e =>
        {
            var x = e.DeepClone().AsObject();
            foreach (var key in new[] { "caseId", "accessCode", "sedeId", "prestacionId", "createdAt" }) x[key] = c[key].DeepClone();
            x["attempts"] = 1;
            x["lastExecutionAt"] = c["createdAt"].DeepClone();
            return x;
        })).ToList();
        app.MapGet("/cid/api/action-executions", (string caseId, string accessCode) =>
            Find(e => caseId != null && Is(e, "caseId", caseId) || accessCode != null && Is(e, "accessCode", accessCode)));
        app.MapGet("/cid/api/action-executions/{id}", (string id) =>
            Find(e => Is(e, "id", id)).FirstOrDefault() is JsonObject e ? Results.Json(e) : Results.NotFound(new { message = "No existe la ejecución " + id }));
        app.MapPost("/cid/api/action-executions/retry", (HttpContext ctx) =>
        {
            var id = (string)ctx.BodyJson()?["ActionExecutionId"];
            lock (executions)
            {
                var e = executions.FirstOrDefault(x => Is(x, "id", id));
                if (e == null) return Results.NotFound(new { message = "No existe la ejecución " + id });
                if ((string)e["status"] != "Failed") return Results.Conflict(new { message = "La ejecución " + id + " no falló" });
                e["status"] = "Pending";
                e["message"] = "Reintento en cola";
                e["attempts"] = (int)e["attempts"] + 1;
                e["lastExecutionAt"] = DateTime.Now.ToString("s");
                return Results.Json(e.DeepClone());
            }
        });
    }

    static bool Is(JsonObject e, string key, string value) => string.Equals((string)e[key], value, StringComparison.OrdinalIgnoreCase);

    static List<JsonNode> Find(Func<JsonObject, bool> match) { lock (executions) return executions.Where(match).Select(e => e.DeepClone()).ToList(); }
}
