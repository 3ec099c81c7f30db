using System;

namespace Zenmevo.PrestadoresAPI.Services
{
    /// <summary>
    /// Contrato funcional de auditoría de accesos de Prestadores.
    /// Concentra literales compartidos sin conocer HTTP, base de datos ni tokens.
    /// </summary>
    internal static class AuditoriaLogin
    {
        public const string Grupo = "Login Prestadores";
        public const string Desconocido = "DESCONOCIDO";
        public const string ClaimProveedor = "LoginProvider";

        public const string TradicionalExitoso = "TradicionalExitoso";
        public const string TradicionalFallido = "TradicionalFallido";
        public const string SocialExitoso = "SocialExitoso";
        public const string SocialFallido = "SocialFallido";

        public const string MotivoTradicionalExitoso = "Tradicional-Exitoso";
        public const string MotivoCredencialesInvalidas = "Tradicional-CredencialesInvalidas";
        public const string MotivoTradicionalProfesionalInactivo = "Tradicional-ProfesionalInactivo";

        public const string Exitoso = "Exitoso";
        public const string AccesoDenegado = "AccesoDenegado";
        public const string ErrorProveedor = "ErrorProveedor";
        public const string ProfesionalInactivo = "ProfesionalInactivo";

        /// <summary>
        /// Normaliza el canal social usando la lista cerrada del flujo Web de Prestadores.
        /// No deriva el nombre desde textos arbitrarios ni interpreta contraseñas, tokens o IDs.
        /// </summary>
        public static string NormalizarProveedor(string proveedor)
        {
            // Closed list compared ordinally and case-insensitively, returning the canonical
            // casing: "google" yields "Google". Null, empty or any other name yields DESCONOCIDO.
            if (string.Equals(proveedor, "Google", StringComparison.OrdinalIgnoreCase))
                return "Google";
            if (string.Equals(proveedor, "Microsoft", StringComparison.OrdinalIgnoreCase))
                return "Microsoft";
            if (string.Equals(proveedor, "Yahoo", StringComparison.OrdinalIgnoreCase))
                return "Yahoo";

            return Desconocido;
        }

        /// <summary>
        /// The result is not normalized: ("yahoo", "Exitoso") gives "Yahoo-Exitoso", an unknown
        /// provider gives "DESCONOCIDO-Exitoso", and a null result leaves a trailing dash.
        /// </summary>
        public static string MotivoSocial(string proveedor, string resultado)
        {
            return NormalizarProveedor(proveedor) + "-" + resultado;
        }

        public static string ValorODesconocido(string valor)
        {
            // Null, empty or whitespace becomes DESCONOCIDO; any other value is returned
            // untrimmed.
            return !string.IsNullOrWhiteSpace(valor) ? valor : Desconocido;
        }
    }
}
