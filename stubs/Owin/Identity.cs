// Stands in for Microsoft.AspNet.Identity (not served) until the accounts work brings its replacement: only the
// authentication type of the external sign-in cookie, which AuthController and ChallengeResult name.
namespace Microsoft.AspNet.Identity
{
    public static class DefaultAuthenticationTypes
    {
        public const string ExternalCookie = "ExternalCookie";
    }
}
