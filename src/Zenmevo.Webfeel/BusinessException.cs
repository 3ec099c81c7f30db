using System;

namespace Zenmevo.Webfeel
{
    /// <summary>Error de negocio: la API lo devuelve como 400 con su mensaje.</summary>
    public class BusinessException : Exception
    {
        public BusinessException() { }
        public BusinessException(string message) : base(message) { }
    }
}
