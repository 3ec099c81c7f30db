/*
 * Resultado carries the outcome of an operation as the API returns it. Its setters keep success,
 * estado, mensaje and mensajes consistent for each outcome. Resultado<T> exposes the content as T
 * while storing it in the base object property, so both views read the same value. Textos gathers
 * the fixed messages shown to users, such as those used by rule validation.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Application
{
    /// <summary>Resultado de una operación tal como lo devuelve la API.</summary>
    public class Resultado
    {
        /// <summary>
        /// OKConAvisos means success with warnings listed in mensajes.
        /// </summary>
        public enum Estado
        {
            OK,
            OKConAvisos,
            ERROR
        }

        public bool success { get; set; }
        public string mensaje { get; set; }
        public List<string> mensajes { get; set; }
        public int? cantidad { get; set; }
        public object contenido { get; set; }
        public Estado estado { get; set; }

        /// <summary>
        /// Earlier mensaje and mensajes values are not cleared.
        /// </summary>
        public void setOK()
        {
            success = true;
            estado = Estado.OK;
        }

        public void setOKConAvisos(string aviso)
        {
            // A single warning becomes a one-item list, so mensaje equals that warning.
            setOKConListaDeAvisos(new List<string> { aviso });
        }

        /// <summary>
        /// mensaje joins the warnings with the platform newline; ["a", "b"] becomes "a", a newline,
        /// then "b".
        /// </summary>
        public void setOKConListaDeAvisos(List<string> avisos)
        {
            success = true;
            estado = Estado.OKConAvisos;
            mensajes = avisos;
            mensaje = string.Join(Environment.NewLine, avisos);
        }

        public void setError(string error)
        {
            success = false;
            estado = Estado.ERROR;
            mensaje = error;
        }

        /// <summary>
        /// ex must not be null. The error text goes in mensaje, and the exception's message becomes
        /// the only entry in mensajes.
        /// </summary>
        public void setError(string error, Exception ex)
        {
            setError(error);
            mensajes = new List<string> { ex.Message };
        }
    }

    public class Resultado<T> : Resultado
    {
        /// <summary>
        /// Hides the base property: code that holds a Resultado sees an object, code that holds a
        /// Resultado&lt;T&gt; sees a T, and both share one value.
        /// </summary>
        public new T contenido
        {
            // A null base value yields default(T), for example 0 when T is int; a base value of
            // another type makes the cast throw.
            get => (T)(base.contenido ?? default(T));
            set => base.contenido = value;
        }

        /// <summary>
        /// Sets the OK state first and then stores the value.
        /// </summary>
        public void setOK(T value)
        {
            setOK();
            contenido = value;
        }
    }

    /// <summary>Textos que la aplicación devuelve al usuario.</summary>
    public static class Textos
    {
        /// <summary>
        /// Each text is a property that returns the same fixed string every time.
        /// </summary>
        public static string ErrorContacteSoporteTecnico => "Se ha producido un error. Por favor contacte a soporte técnico.";
        public static string AplicacionMalConfigurada => "La aplicación no está bien configurada.";
        public static string CitaNoEncontrada => "No se encontró la cita.";
        public static string FaltanCompletarDatosObligatorios => "Faltan completar datos obligatorios.";
        public static string FechaFeriadoInvalida => "La fecha del feriado no es válida.";
        public static string FechasIncorrectas => "Las fechas son incorrectas.";
        public static string ParametrosIncorrectos => "Los parámetros son incorrectos.";
        public static string SeDebeEspecificarParametroBusqueda => "Se debe especificar un parámetro de búsqueda.";
        public static string UsuarioNoAutorizado => "Usuario no autorizado.";
        public static string UsuarioYaExiste => "El usuario ya existe.";
    }
}
