using Zenmevo.Webfeel.Application.Services;

namespace Zenmevo.PrestadoresAPI.Security
{
    /// <summary>
    /// La clave de integración que presenta un sistema externo, contra el hash configurado: la clave no se guarda en claro.
    /// El hash tiene el formato de SecurityService.HashPassword (el que devuelve auth/hash).
    /// </summary>
    public static class IntegrationKeyVerifier
    {
        /// <summary>
        /// An empty key or blank hash fails without hashing. The hash is trimmed so that whitespace
        /// around the configured value does not fail verification.
        /// </summary>
        public static bool Verify(string integrationKey, string integrationKeyHash) =>
            !string.IsNullOrEmpty(integrationKey) && !string.IsNullOrWhiteSpace(integrationKeyHash)
            && SecurityService.VerifyHashedPassword(integrationKeyHash.Trim(), integrationKey);
    }
}
