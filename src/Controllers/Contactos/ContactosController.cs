/*
 * Serves patient contacts (Contactos) over Web API. Every action first checks one flag of
 * RequestAppPermissions.Contactos: AccessFlag for reads, AddFlag for create, UpdateFlag for
 * respond. It then builds a fresh ContactoService with dbContext and
 * ContactosSettingsProvider.Current. Service exceptions become 400 responses:
 * ContactoValidationException as a body with code and message, ArgumentException and, in the write
 * actions, InvalidOperationException as the plain message. A null detail becomes 404. Any other
 * exception propagates.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;

using Zenmevo.Webfeel.Application.Services.Contactos;
using Zenmevo.Webfeel.Models.Contactos;
using Zenmevo.PrestadoresAPI.Models;

namespace Zenmevo.PrestadoresAPI.Controllers.Contactos
{
    public class ContactosController : WAController
    {
        [HttpGet]
        public IHttpActionResult Get(int patientEntRoleID)
        {
            // Comparing the nullable result with true denies access when the permissions object,
            // the Contactos entry or the flag is null. For example, a null RequestAppPermissions
            // gives null != true, which is true, so the response is 403.
            if (RequestAppPermissions?.Contactos?.AccessFlag != true)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                return Ok(CreateService().GetByPatient(patientEntRoleID));
            }
            catch (ContactoValidationException exception)
            {
                return ValidationError(exception);
            }
            catch (ArgumentException exception)
            {
                return BadRequest(exception.Message);
            }
        }

        [HttpGet]
        public IHttpActionResult GetCatalogos()
        {
            if (RequestAppPermissions?.Contactos?.AccessFlag != true)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            // There is no try block here, so any exception from GetCatalogs propagates instead of
            // becoming a 400.
            return Ok(CreateService().GetCatalogs());
        }

        [HttpGet]
        public IHttpActionResult GetDetalle(string actID, int patientEntRoleID)
        {
            if (RequestAppPermissions?.Contactos?.AccessFlag != true)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                var detail = CreateService().Get(actID, patientEntRoleID);
                // The cast gives both branches of the conditional a common type, since
                // NotFoundResult and OkNegotiatedContentResult<T> share only the interface.
                return detail == null
                    ? (IHttpActionResult)NotFound()
                    : Ok(detail);
            }
            catch (ContactoValidationException exception)
            {
                return ValidationError(exception);
            }
            catch (ArgumentException exception)
            {
                return BadRequest(exception.Message);
            }
        }

        [HttpPost]
        public async Task<IHttpActionResult> Post(NuevoContacto request)
        {
            if (RequestAppPermissions?.Contactos?.AddFlag != true)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                // LoggedUserAlias is passed as the acting user. After ConfigureAwait(false) the
                // code only wraps the result, so it does not need the request context.
                var detail = await CreateService().CreateAsync(request, LoggedUserAlias).ConfigureAwait(false);
                return Ok(detail);
            }
            catch (ContactoValidationException exception)
            {
                return ValidationError(exception);
            }
            catch (ArgumentException exception)
            {
                return BadRequest(exception.Message);
            }
            catch (InvalidOperationException exception)
            {
                return BadRequest(exception.Message);
            }
        }

        [HttpPut]
        public async Task<IHttpActionResult> Put(ResponderContacto request)
        {
            if (RequestAppPermissions?.Contactos?.UpdateFlag != true)
            {
                return StatusCode(HttpStatusCode.Forbidden);
            }

            try
            {
                var detail = await CreateService().RespondAsync(request, LoggedUserAlias).ConfigureAwait(false);
                // A null result means there was nothing to respond to, which becomes 404.
                return detail == null ? (IHttpActionResult)NotFound() : Ok(detail);
            }
            catch (ContactoValidationException exception)
            {
                return ValidationError(exception);
            }
            catch (ArgumentException exception)
            {
                return BadRequest(exception.Message);
            }
            catch (InvalidOperationException exception)
            {
                return BadRequest(exception.Message);
            }
        }

        private ContactoService CreateService() =>
            new ContactoService(dbContext, ContactosSettingsProvider.Current);

        /// <summary>
        /// Validation errors carry a body of the form { error = code, message }, so clients can
        /// tell them from the plain-message 400s.
        /// </summary>
        private IHttpActionResult ValidationError(ContactoValidationException exception) =>
            Content(HttpStatusCode.BadRequest, new { error = exception.Code, message = exception.Message });
    }
}
