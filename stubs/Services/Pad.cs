// Stand-in for the PAD push-notification API behind Notifications.UrlPAD, used by the tests and the local start:
// POST /pad/notificaciones with Basic credentials and a JSON {type, targetClientId, typeCode, element{redirectUrl, message},
// title} answers 202 {id}; without Basic credentials 401, with a field missing 400. GET /_received?host=pad reads it back.
using System.Text;

public static class Pad
{
    static int n;

    public static void Map(WebApplication app)
    {
        app.MapPost("/pad/notificaciones", (HttpContext c) =>
        {
            var auth = c.Request.Headers.Authorization.ToString();
            string user = null;
            try { if (auth.StartsWith("Basic ")) user = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..])).Split(':')[0]; } catch (FormatException) { }
            if (string.IsNullOrEmpty(user)) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var b = c.BodyJson();
            var missing = new[] { "type", "targetClientId", "typeCode", "title" }.Where(f => string.IsNullOrEmpty((string)b?[f]))
                .Concat(new[] { "redirectUrl", "message" }.Where(f => string.IsNullOrEmpty((string)b?["element"]?[f]))).ToList();
            if (missing.Count > 0) return Results.Json(new { error = "missing " + string.Join(", ", missing) }, statusCode: 400);
            return Results.Json(new { id = Interlocked.Increment(ref n), to = (string)b["targetClientId"] }, statusCode: 202);
        });
    }
}
