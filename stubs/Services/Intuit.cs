// Stand-in for the Intuit video-call backend behind IntuitVideoCallBackendURL, used by the tests and the local start:
// POST /intuit/create?externalMeetingId=&userName=&userRol=&userId= (header authorizationToken, else 401) opens the room
// (or joins the open one) and answers {roomId, token, url, participants}; POST /intuit/end?title=ROOM closes it (404 if it
// is not open). What it was sent is read back with GET /_received?host=intuit.
using System.Collections.Concurrent;

public static class Intuit
{
    static readonly ConcurrentDictionary<string, List<object>> rooms = new(StringComparer.OrdinalIgnoreCase);

    public static void Map(WebApplication app)
    {
        app.MapPost("/intuit/create", (HttpContext c, string externalMeetingId, string userName, string userRol, string userId) =>
        {
            if (string.IsNullOrWhiteSpace(c.Request.Headers["authorizationToken"])) return Results.Json(new { message = "authorizationToken requerido" }, statusCode: 401);
            if (string.IsNullOrWhiteSpace(externalMeetingId)) return Results.Json(new { message = "externalMeetingId requerido" }, statusCode: 400);
            var participants = rooms.GetOrAdd(externalMeetingId, _ => new List<object>());
            lock (participants) participants.Add(new { userId, userName, userRol });
            return Results.Json(new { roomId = externalMeetingId, token = Guid.NewGuid().ToString("N"), url = $"https://video.intuit.local/{Uri.EscapeDataString(externalMeetingId)}", participants });
        });
        app.MapPost("/intuit/end", (string title) =>
            title != null && rooms.TryRemove(title, out _) ? Results.Json(new { roomId = title, ended = true }) : Results.Json(new { message = "la sala no está abierta" }, statusCode: 404));
    }
}
