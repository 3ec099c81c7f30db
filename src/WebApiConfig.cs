/*
 * Sets up ASP.NET Web API and its error handling. CORS is opened to any origin and header for GET,
 * POST, PUT and OPTIONS, attribute routes are mapped before a conventional route, and a custom
 * exception logger and handler are installed. The handler turns each unhandled exception into a
 * response: a 400 carrying the message for the two business exception types, a 401 for
 * UnauthorizedAccessException, and a 500 with a generic support text otherwise. The logger writes
 * only the exceptions that are not business or authorization errors. The delegating handler swaps
 * any 500 response for a JSON object with a fixed message.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.ExceptionHandling;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;

namespace Zenmevo.PrestadoresAPI
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            #region CORS

            // Origins "*", headers "*" and a method list; passed to EnableCors, this becomes the
            // global policy for every controller.
            var cors = new System.Web.Http.Cors.EnableCorsAttribute("*", "*", "GET,POST,PUT,OPTIONS");

            config.EnableCors(cors);

            // Always sends error details to clients, whether the request is local or remote.
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;

            #endregion



            // Web API routes
            config.MapHttpAttributeRoutes();

            // Mapped after the attribute routes. The action defaults to "Get" and id is optional,
            // so "api/Account" resolves to an action named Get.
            config.Routes.MapHttpRoute(
            name: "DefaultApi",
            routeTemplate: "api/{controller}/{action}/{id}",
            defaults: new { id = RouteParameter.Optional, action = "Get" }
            );

            // Loggers are a collection, so Add appends to it; the exception handler is a single
            // service, so Replace swaps out the default.
            config.Services.Add(typeof(IExceptionLogger), new MyExceptionLogger());
            config.Services.Replace(typeof(IExceptionHandler), new MyExceptionHandler());
        }
    }

    internal class MyExceptionHandler : ExceptionHandler
    {
        public override bool ShouldHandle(ExceptionHandlerContext context)
        {
            // Returning true makes the handler run for every catch block Web API reports, not only
            // the top-level ones.
            return true;
        }

        public override void Handle(ExceptionHandlerContext context)
        {
            // Exact type comparison, so a subclass of BusinessException is not matched here and
            // falls through to the 500 branch.
            if (context.Exception.GetType() == typeof(BusinessException))
            {
                context.Result = new TextPlainErrorResult
                {
                    Request = context.ExceptionContext.Request,
                    Content = context.Exception.Message,
                    HttpStatusCode = HttpStatusCode.BadRequest
                };
            }

            else if (context.Exception.GetType() == typeof(Webfeel.Models.Turnos.ReglaBusinessException))
            {
                // Only the message of the first applied rule is returned to the client.
                var bex = (Webfeel.Models.Turnos.ReglaBusinessException)context.Exception;
                context.Result = new TextPlainErrorResult
                {
                    Request = context.ExceptionContext.Request,
                    Content = bex.ReglasAplicadas.First().Mensaje,
                    HttpStatusCode = HttpStatusCode.BadRequest
                };
            }
            else if (context.Exception.GetType() == typeof(UnauthorizedAccessException))
            {
                context.Result = new TextPlainErrorResult
                {
                    Request = context.ExceptionContext.Request,
                    Content = context.Exception.Message,
                    HttpStatusCode = HttpStatusCode.Unauthorized
                };
            }
            else
            {
                // The exception message is not exposed; the client gets only the generic support
                // text.
                context.Result = new TextPlainErrorResult
                {
                    Request = context.ExceptionContext.Request,
                    Content = Textos.ErrorContacteSoporteTecnico,
                    HttpStatusCode = HttpStatusCode.InternalServerError
                };
            }
        }

        /// <summary>
        /// Carries the response data; ExecuteAsync builds the response from Request, so Request
        /// must be set.
        /// </summary>
        private class TextPlainErrorResult : IHttpActionResult
        {
            public HttpRequestMessage Request { get; set; }
            public string Content { get; set; }

            public bool GenericException { get; set; }

            public HttpStatusCode HttpStatusCode { get; set; }

            public System.Threading.Tasks.Task<HttpResponseMessage> ExecuteAsync(System.Threading.CancellationToken cancellationToken)
            {
                // CreateResponse runs content negotiation on the request, so Content is serialized
                // according to the Accept header.
                return System.Threading.Tasks.Task.FromResult(Request.CreateResponse(HttpStatusCode, Content));
            }
        }
    }

    public class MyExceptionLogger : ExceptionLogger
    {
        public override void Log(ExceptionLoggerContext context)
        {
            // Uses "is", so subclasses are skipped as well, unlike the exact-type checks in
            // MyExceptionHandler.
            if (!(context.Exception is BusinessException) && !(context.Exception is UnauthorizedAccessException))
            {
                log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
                // GetLeftPart(UriPartial.Path) drops the query string and fragment, so only the
                // method and path are logged next to the exception.
                log.Error("Request: " + context.Request.Method + " " + context.Request.RequestUri?.GetLeftPart(UriPartial.Path), context.Exception);
            }
        }
    }

    /// <summary>
    /// Lets every response through unchanged except a 500, which is rebuilt with a fixed JSON
    /// message.
    /// </summary>
    public class WebApiCustomMessageHandler : DelegatingHandler
    {
        protected async override System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, System.Threading.CancellationToken cancellationToken)
        {
            // The inner pipeline runs first, so the status checked is the final one, including a
            // status set by an exception handler.
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            
            // Si se produce una ex no visible para el usuario... (NULL check, etc) acá debería caer un 500 vacio
            if (response.StatusCode == HttpStatusCode.InternalServerError)
            {
                // The original 500 body is discarded; only the status code is kept.
                return request.CreateResponse(response.StatusCode, new
                {
                    Message = "Se ha producido un error. Por favor contacte a soporte técnico."
                }, "application/json");
            }

            return response; // <-- Caso feliz
        }
    }

   
}
