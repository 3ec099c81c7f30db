/*
 * Fixed business-error messages in Spanish, each a static read-only property that returns the same
 * literal text to the caller on every read.
 */
namespace Zenmevo.Webfeel.Application
{
    /// <summary>Mensajes de error de negocio que la aplicación devuelve.</summary>
    public static class ErroresInternos
    {
        public static string AliasOMailRepetido => "El alias o el mail ya están registrados.";
        public static string BusquedaPacienteDocumentoRepetido => "Hay más de un paciente con ese documento.";
        public static string ConfiguracionIncorrecta => "La aplicación no está bien configurada.";
        public static string TokenInvalido => "El enlace no es válido o ya venció.";
    }
}
