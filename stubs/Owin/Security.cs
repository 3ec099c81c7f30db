// Stand-in replacement for the package Microsoft.Owin.Security (tickets, properties, the authentication manager,
// the protected ticket format and the base types that the authentication middlewares share).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.DataProtection;

namespace Microsoft.Owin.Security
{
    public enum AuthenticationMode { Active, Passive }

    public class AuthenticationProperties
    {
        public AuthenticationProperties() : this(null) { }
        public AuthenticationProperties(IDictionary<string, string> dictionary) { Dictionary = dictionary ?? new Dictionary<string, string>(); }
        public IDictionary<string, string> Dictionary { get; }
        public string RedirectUri { get => Read(".redirect"); set => Write(".redirect", value); }
        /// <summary>
        /// Dates are written here in the round-trip "o" form, and the getter reads them back with
        /// RoundtripKind; Katana writes the RFC 1123 "r" form, which keeps whole seconds only.
        /// </summary>
        public DateTimeOffset? IssuedUtc { get => ReadDate(".issued"); set => Write(".issued", value?.ToString("o", CultureInfo.InvariantCulture)); }
        public DateTimeOffset? ExpiresUtc { get => ReadDate(".expires"); set => Write(".expires", value?.ToString("o", CultureInfo.InvariantCulture)); }

        private string Read(string key) => Dictionary.TryGetValue(key, out var v) ? v : null;
        private void Write(string key, string value) { if (value == null) Dictionary.Remove(key); else Dictionary[key] = value; }
        private DateTimeOffset? ReadDate(string key) =>
            DateTimeOffset.TryParse(Read(key), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
    }

    public class AuthenticationTicket
    {
        public AuthenticationTicket(ClaimsIdentity identity, AuthenticationProperties properties) { Identity = identity; Properties = properties ?? new AuthenticationProperties(); }
        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public class AuthenticateResult
    {
        public AuthenticateResult(IIdentity identity, AuthenticationProperties properties)
        {
            Identity = identity as ClaimsIdentity ?? (identity == null ? null : new ClaimsIdentity(identity));
            Properties = properties ?? new AuthenticationProperties();
        }

        public ClaimsIdentity Identity { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface ISecureDataFormat<TData>
    {
        string Protect(TData data);
        TData Unprotect(string protectedText);
    }

    /// <summary>A Challenge, SignIn or SignOut that a request asked for (the external-login middlewares act on it).</summary>
    public class AuthenticationResponse
    {
        public AuthenticationResponse(string[] authenticationTypes, ClaimsPrincipal principal, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes ?? new string[0];
            Principal = principal;
            Properties = properties ?? new AuthenticationProperties();
        }

        public string[] AuthenticationTypes { get; }
        public ClaimsPrincipal Principal { get; }
        public AuthenticationProperties Properties { get; }
    }

    public interface IAuthenticationManager
    {
        ClaimsPrincipal User { get; set; }
        Task<AuthenticateResult> AuthenticateAsync(string authenticationType);
        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
        void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities);
        void SignOut(params string[] authenticationTypes);
        AuthenticationResponse AuthenticationResponseChallenge { get; }
        AuthenticationResponse AuthenticationResponseGrant { get; }
        AuthenticationResponse AuthenticationResponseRevoke { get; }
    }

    /// <summary>State lives in the environment. Each authentication middleware that a request passes registers how
    /// to authenticate its type (Register); AuthenticateAsync asks it, and answers null for a type nobody registered.</summary>
    public class AuthenticationManager : IAuthenticationManager
    {
        private const string HandlersKey = "security.Authenticate#handlers";
        private readonly IOwinContext context;
        public AuthenticationManager(IOwinContext context) { this.context = context; }

        public ClaimsPrincipal User
        {
            get { var user = context.Request.User; return user as ClaimsPrincipal ?? (user == null ? null : new ClaimsPrincipal(user)); }
            set => context.Request.User = value;
        }

        public static void Register(IOwinContext context, string authenticationType, Func<Task<AuthenticateResult>> authenticate)
        {
            var handlers = context.Get<Dictionary<string, Func<Task<AuthenticateResult>>>>(HandlersKey);
            if (handlers == null) context.Set(HandlersKey, handlers = new Dictionary<string, Func<Task<AuthenticateResult>>>());
            handlers[authenticationType] = authenticate;
        }

        public Task<AuthenticateResult> AuthenticateAsync(string authenticationType) =>
            context.Get<Dictionary<string, Func<Task<AuthenticateResult>>>>(HandlersKey) is var handlers && handlers != null
            && handlers.TryGetValue(authenticationType ?? "", out var handler) ? handler() : Task.FromResult<AuthenticateResult>(null);

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            context.Response.StatusCode = 401;
            // Each call here replaces any challenge already stored for the request; Katana's
            // AuthenticationManager merges a new challenge with the earlier one, joining their
            // authentication types.
            context.Set("security.Challenge", new AuthenticationResponse(authenticationTypes, null, properties));
        }

        /// <summary>
        /// SignIn stores only the identities of this call, replacing any earlier grant, and leaves
        /// a pending SignOut untouched; Katana merges repeated grants and removes the signed-in
        /// types from a pending revoke.
        /// </summary>
        public void SignIn(AuthenticationProperties properties, params ClaimsIdentity[] identities) =>
            context.Set("security.SignIn", new AuthenticationResponse(identities.Select(i => i.AuthenticationType).ToArray(), new ClaimsPrincipal(identities), properties));

        public void SignOut(params string[] authenticationTypes) => context.Set("security.SignOut", new AuthenticationResponse(authenticationTypes, null, null));

        public AuthenticationResponse AuthenticationResponseChallenge => context.Get<AuthenticationResponse>("security.Challenge");
        public AuthenticationResponse AuthenticationResponseGrant => context.Get<AuthenticationResponse>("security.SignIn");
        public AuthenticationResponse AuthenticationResponseRevoke => context.Get<AuthenticationResponse>("security.SignOut");
    }

    public abstract class AuthenticationOptions
    {
        protected AuthenticationOptions(string authenticationType) { AuthenticationType = authenticationType; }
        public string AuthenticationType { get; set; }
        public AuthenticationMode AuthenticationMode { get; set; } = AuthenticationMode.Active;
        public string Caption { get; set; }
    }
}

namespace Microsoft.Owin.Security.Infrastructure
{
    /// <summary>A middleware holding its options; this base lets every request through.</summary>
    public class AuthenticationMiddleware<TOptions> where TOptions : AuthenticationOptions
    {
        public AuthenticationMiddleware(TOptions options) { Options = options ?? throw new ArgumentNullException(nameof(options)); }
        public TOptions Options { get; }
        /// <summary>
        /// This base only calls next. Katana's AuthenticationMiddleware creates a handler for each
        /// request through the abstract CreateHandler. That handler authenticates the request and
        /// may answer it. On the way out, it applies challenges, sign-ins and sign-outs.
        /// </summary>
        public virtual Task Invoke(IOwinContext context, Func<Task> next) => next();
    }
}

namespace Microsoft.Owin.Security.Provider
{
    public abstract class BaseContext<TOptions>
    {
        protected BaseContext(IOwinContext context, TOptions options) { OwinContext = context; Options = options; }
        public IOwinContext OwinContext { get; }
        public IOwinRequest Request => OwinContext.Request;
        public IOwinResponse Response => OwinContext.Response;
        public TOptions Options { get; }
    }
}

namespace Microsoft.Owin.Security.DataProtection
{
    public interface IDataProtector
    {
        byte[] Protect(byte[] userData);
        byte[] Unprotect(byte[] protectedData);
    }

    /// <summary>
    /// AES-CBC with a random IV, then HMAC-SHA256 over IV and cipher text; both keys derive from a master key and the
    /// purpose. The master key is the appSetting "owin:DataProtectionKey" (any text, hashed) when set, else random,
    /// made once per process. Unprotect answers null when the MAC does not match (tampered text, other key or purpose).
    /// </summary>
    public class AesHmacDataProtector : IDataProtector
    {
        private static readonly Lazy<byte[]> ProcessKey = new Lazy<byte[]>(() =>
        {
            string configured = System.Configuration.ConfigurationManager.AppSettings["owin:DataProtectionKey"];
            if (!string.IsNullOrEmpty(configured)) using (var sha = SHA256.Create()) return sha.ComputeHash(Encoding.UTF8.GetBytes(configured));
            var key = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(key);
            return key;
        });

        private readonly byte[] encKey, macKey;

        public AesHmacDataProtector(string purpose, byte[] masterKey = null)
        {
            using (var kdf = new HMACSHA256(masterKey ?? ProcessKey.Value))
            {
                encKey = kdf.ComputeHash(Encoding.UTF8.GetBytes("enc|" + purpose));
                macKey = kdf.ComputeHash(Encoding.UTF8.GetBytes("mac|" + purpose));
            }
        }

        public byte[] Protect(byte[] userData)
        {
            using (var aes = Aes.Create())
            using (var hmac = new HMACSHA256(macKey))
            {
                aes.Key = encKey;
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    byte[] body = aes.IV.Concat(enc.TransformFinalBlock(userData, 0, userData.Length)).ToArray();
                    return body.Concat(hmac.ComputeHash(body)).ToArray();
                }
            }
        }

        public byte[] Unprotect(byte[] data)
        {
            if (data == null || data.Length < 16 + 16 + 32) return null;
            int bodyLength = data.Length - 32, diff = 0;
            using (var hmac = new HMACSHA256(macKey))
            {
                byte[] mac = hmac.ComputeHash(data, 0, bodyLength);
                for (int i = 0; i < 32; i++) diff |= mac[i] ^ data[bodyLength + i];
            }
            if (diff != 0) return null;
            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                aes.IV = data.Take(16).ToArray();
                using (var dec = aes.CreateDecryptor()) return dec.TransformFinalBlock(data, 16, bodyLength - 16);
            }
        }
    }
}

namespace Microsoft.Owin.Security.DataHandler.Encoder
{
    public interface ITextEncoder
    {
        string Encode(byte[] data);
        byte[] Decode(string text);
    }

    public class Base64UrlTextEncoder : ITextEncoder
    {
        public string Encode(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        public byte[] Decode(string text) => Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/') + new string('=', (4 - text.Length % 4) % 4));
    }

    public static class TextEncodings
    {
        public static ITextEncoder Base64Url { get; } = new Base64UrlTextEncoder();
    }
}

namespace Microsoft.Owin.Security.DataHandler
{
    /// <summary>A ticket (identity, claims, properties) as deflated binary, protected, then base64url.
    /// Unprotect answers null for anything it cannot verify or read.</summary>
    public class TicketDataFormat : ISecureDataFormat<AuthenticationTicket>
    {
        private readonly IDataProtector protector;
        public TicketDataFormat(IDataProtector protector) { this.protector = protector ?? throw new ArgumentNullException(nameof(protector)); }

        /// <summary>
        /// Tickets are written in this stub's own deflated layout with a leading 1, not by Katana's
        /// ticket serializer, so a ticket protected by one cannot be read by the other.
        /// </summary>
        public string Protect(AuthenticationTicket ticket)
        {
            var buffer = new MemoryStream();
            using (var w = new BinaryWriter(new DeflateStream(buffer, CompressionLevel.Optimal, true), Encoding.UTF8))
            {
                var id = ticket.Identity ?? new ClaimsIdentity();
                var claims = id.Claims.ToList();
                w.Write(1);
                foreach (var s in new[] { id.AuthenticationType, id.NameClaimType, id.RoleClaimType }) w.Write(s ?? "");
                w.Write(claims.Count);
                foreach (var c in claims) foreach (var s in new[] { c.Type, c.Value, c.ValueType, c.Issuer, c.OriginalIssuer }) w.Write(s ?? "");
                w.Write(ticket.Properties.Dictionary.Count);
                foreach (var p in ticket.Properties.Dictionary) { w.Write(p.Key); w.Write(p.Value != null); w.Write(p.Value ?? ""); }
            }
            return TextEncodings.Base64Url.Encode(protector.Protect(buffer.ToArray()));
        }

        public AuthenticationTicket Unprotect(string protectedText)
        {
            try
            {
                byte[] data = string.IsNullOrEmpty(protectedText) ? null : protector.Unprotect(TextEncodings.Base64Url.Decode(protectedText));
                if (data == null) return null;
                using (var r = new BinaryReader(new DeflateStream(new MemoryStream(data), CompressionMode.Decompress), Encoding.UTF8))
                {
                    if (r.ReadInt32() != 1) return null;
                    string authType = r.ReadString(), nameType = r.ReadString(), roleType = r.ReadString();
                    var id = new ClaimsIdentity(authType.Length == 0 ? null : authType, nameType, roleType);
                    for (int n = r.ReadInt32(), i = 0; i < n; i++) id.AddClaim(new Claim(r.ReadString(), r.ReadString(), r.ReadString(), r.ReadString(), r.ReadString()));
                    var props = new Dictionary<string, string>();
                    for (int n = r.ReadInt32(), i = 0; i < n; i++) { string key = r.ReadString(); bool has = r.ReadBoolean(); string v = r.ReadString(); props[key] = has ? v : null; }
                    return new AuthenticationTicket(id, new AuthenticationProperties(props));
                }
            }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is IOException || e is InvalidDataException || e is ArgumentException)
            {
                return null;
            }
        }
    }
}
