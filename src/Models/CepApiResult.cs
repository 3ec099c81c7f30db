/*
 * Generic result wrapper holding a success flag, error text, a payload of type T and an HTTP
 * status code.
 */
using System.Net;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class CepApiResult<T>
    {
        public bool Success { get; set; }
        public string Error { get; set; }
        public T Data { get; set; }
        public HttpStatusCode StatusCode { get; set; }
    }
}
