using Zenmevo.Webfeel.Application.Services;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Zenmevo.PrestadoresAPI.Services;
using Zenmevo.PrestadoresAPI.Models;

namespace Zenmevo.PrestadoresAPI.Controllers.Notificaciones
{
    /// <summary>
    /// Controlador que contiene el endpoint que envía notificaciones sobre la creación de entidades en el sistema
    /// </summary>
    public class NotificacionesController : WAController
    {
        /// <summary>
        /// Envía una notificación de que un documento fue creado a algún usuario.
        /// </summary>
        /// <param name="body">Info para la creación de la notificación.</param>
        /// <param name="ct"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IHttpActionResult> DocumentoCreado([FromBody] DocumentDTO body, CancellationToken ct)
        {
            // Reject a missing body, blank ActId or DocumentType, or a PatientEntRoleID of zero or
            // less before the service is called.
            if (body == null ||
                string.IsNullOrWhiteSpace(body.ActId) ||
                body.PatientEntRoleID <= 0 ||
                string.IsNullOrWhiteSpace(body.DocumentType))
            {
                return BadRequest("El formato del body no es correcto.");
            }

            // A new service is built per request on the controller's dbContext.
            var notificacionesServices = new NotificacionesServices(dbContext);
            var notificationResult = await notificacionesServices.DocumentoCreado(body, ct);

            // A successful result answers 202 Accepted; any failure answers 400. Both return the
            // service result as the body.
            if (notificationResult.success) return Content(HttpStatusCode.Accepted, notificationResult);
            else return Content(HttpStatusCode.BadRequest, notificationResult);
        }
    }
}
