// Stand-in for the sign-in services of Google, Microsoft and Yahoo (OAuth 2.0 and OpenID Connect), reached when the
// program's appSetting owin:SignInStandIn names "/signin" here: a provider URL https://HOST/PATH arrives as
// /signin/HOST/PATH. It is not a sign-in service: the person only picks the e-mail to sign in as.
//   GET  .../.well-known/openid-configuration   discovery: authorize, token and userinfo endpoints under the same prefix
//   GET  ...?response_type=code&client_id&redirect_uri&state[&login_hint]   authorize: without login_hint a form asks for
//        the e-mail; with it, a redirect to redirect_uri with a one-time code (5 minutes) and the state
//   POST ... grant_type=authorization_code&code&client_id&redirect_uri   token: redeems a code once, for the client and
//        redirect URI it was issued to: access_token, and an id_token (JWT, alg "none": the program takes it from the back
//        channel) with iss, sub, aud = client_id, email, name
//   GET  ... Authorization: Bearer ACCESS_TOKEN   user information: sub, email, name
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

public static class SignIn
{
    record Grant(string Email, string ClientId, string RedirectUri, DateTime Expires);
    static readonly ConcurrentDictionary<string, Grant> codes = new(), tokens = new();
    const string Discovery = ".well-known/openid-configuration";

    public static void Map(WebApplication app) => app.Map("/signin/{**path}", Handle);

    static async Task<IResult> Handle(HttpContext c, string path)
    {
        var q = c.Request.Query;
        string self = $"{c.Request.Scheme}://{c.Request.Host}/signin/";
        path ??= "";
        if (path.EndsWith(Discovery))
        {
            string issuer = self + path[..^Discovery.Length].TrimEnd('/');
            return Results.Json(new Dictionary<string, object>
            {
                ["issuer"] = issuer, ["authorization_endpoint"] = issuer + "/authorize", ["token_endpoint"] = issuer + "/token",
                ["userinfo_endpoint"] = issuer + "/userinfo", ["response_types_supported"] = new[] { "code" },
                ["subject_types_supported"] = new[] { "public" }, ["id_token_signing_alg_values_supported"] = new[] { "none" },
            });
        }
        if (HttpMethods.IsPost(c.Request.Method))
        {
            var f = await c.Request.ReadFormAsync();
            if (f["grant_type"] != "authorization_code" || !codes.TryRemove(f["code"].ToString(), out var g) || g.Expires < DateTime.UtcNow
                || g.ClientId != f["client_id"] || g.RedirectUri != f["redirect_uri"])
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            string access = NewId();
            tokens[access] = g;
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new Dictionary<string, object>
            {
                ["iss"] = self + path[..Math.Max(0, path.LastIndexOf('/'))], ["sub"] = Subject(g.Email), ["aud"] = g.ClientId,
                ["email"] = g.Email, ["name"] = g.Email.Split('@')[0], ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600,
            };
            return Results.Json(new { access_token = access, token_type = "Bearer", expires_in = 3600, id_token = B64(new { alg = "none", typ = "JWT" }) + "." + B64(claims) + "." });
        }
        string auth = c.Request.Headers.Authorization;
        if (auth != null && auth.StartsWith("Bearer "))
            return tokens.TryGetValue(auth[7..], out var u)
                ? Results.Json(new { sub = Subject(u.Email), email = u.Email, email_verified = true, name = u.Email.Split('@')[0] })
                : Results.Json(new { error = "invalid_token" }, statusCode: 401);
        if (!q.ContainsKey("response_type")) return Results.NotFound();

        string clientId = q["client_id"], redirectUri = q["redirect_uri"], email = q["login_hint"];
        if (q["response_type"] != "code" || string.IsNullOrEmpty(clientId) || !Uri.TryCreate(redirectUri, UriKind.Absolute, out _))
            return Results.BadRequest(new { error = "invalid_request" });
        if (string.IsNullOrWhiteSpace(email))
            return Results.Content("<!DOCTYPE html><html><body><form method=\"get\">"
                + string.Concat(q.Where(p => p.Key != "login_hint").Select(p => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(p.Key)}\" value=\"{WebUtility.HtmlEncode(p.Value)}\">"))
                + "<label>E-mail <input type=\"email\" name=\"login_hint\" required></label> <button>Ingresar</button></form></body></html>", "text/html; charset=utf-8");
        string code = NewId();
        codes[code] = new Grant(email.Trim(), clientId, redirectUri, DateTime.UtcNow.AddMinutes(5));
        return Results.Redirect(redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + code + "&state=" + Uri.EscapeDataString(q["state"].ToString()));
    }

    static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    static string Subject(string email) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email.ToLowerInvariant())))[..20].ToLowerInvariant();
    static string B64(object o) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(o)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
