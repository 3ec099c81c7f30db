/*
 * API controller for account operations: reading the current identity, registering users, web
 * users and agendables, and changing passwords. Each controller instance creates one DBContext,
 * shared by SecurityService, PatientWebUserService and the repositories and services built inside
 * actions, and disposes it with the controller. Passwords are hashed by SecurityService before
 * UsuarioService stores the user. Invalid input is signalled by throwing BusinessException or
 * UnauthorizedAccessException, which MyExceptionHandler turns into 400 and 401 responses.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Routing;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.DataHandler.Encoder;
using Microsoft.Owin.Security.OAuth;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.TurnosAG2019.Security.Repository;
using Newtonsoft.Json;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.PrestadoresAPI.Services;
using System.IO;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Application.Services.Security;

namespace Zenmevo.TurnosAG2019.Security.Controllers
{
    public class AccountController : ApiController
    {
        private SecurityService SecurityService;
        private readonly DBContext _webfeelDBContext;
        private PatientWebUserService patientWebUserService;


        public AccountController()
        {
            // The context is created first because every service built next takes it.
            _webfeelDBContext = new DBContext();
            SecurityService = new SecurityService(_webfeelDBContext);
            patientWebUserService = new PatientWebUserService(_webfeelDBContext);
        }


        [HttpGet]

        public async Task<IHttpActionResult> GetLoggedUserName() {
            return Ok(User.Identity.GetUserName());
        }

        [HttpGet]

        public async Task<IHttpActionResult> GetClaims()
        { 
            // Claims are keyed by type, so a second claim of the same type makes ToDictionary
            // throw. If the identity is not a ClaimsIdentity, the whole chain yields null and
            // Ok(null) is returned.
            var claims = (User.Identity as System.Security.Claims.ClaimsIdentity)?.Claims.Select(c => new { Type = c.Type, Value = c.Value }).ToDictionary ( c => c.Type, c => c.Value);
            return Ok(claims);
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> RegisterUsuario(Usuario usuario)
        {
            // The transaction opens before any read and is committed only after CrearUsuario
            // succeeds; an exception skips the commit.
            _webfeelDBContext.BeginTransaction();

            var repository = new WebfeelRepository(_webfeelDBContext);

            Person person = null;

            // An EntityID links the new user to an existing person.
            if (usuario.EntityID != null)
            {
                person = repository.Persons.Get(usuario.EntityID);
            }

            // With no matching person, the submitted usuario itself is created as the person.
            if (person == null)
                repository.Persons.Create(usuario);
            else
            {
                // Although the action allows anonymous callers, linking to an existing person
                // needs an authenticated caller. The stored person's names, DOB and Sexo then
                // override the submitted values.
                if (User?.Identity?.IsAuthenticated != true)
                    throw new UnauthorizedAccessException();
                usuario.SurNames = person.SurNames;
                usuario.Names = person.Names;
                usuario.DOB = person.DOB;
                usuario.Sexo = person.Sexo;
            }

            var svc = new UsuarioService(_webfeelDBContext);

            // The hash is made from the plain Clave before CrearUsuario, and the object
            // CrearUsuario returns is what the client gets back.
            usuario.HashedPassword = SecurityService.HashPassword(usuario.Clave);

            usuario = svc.CrearUsuario(usuario);

            _webfeelDBContext.CommitTransaction();

            return Ok(usuario);
        }

       

        [AllowAnonymous]
        [HttpPost]
        public IHttpActionResult RegisterUsuarioWeb(UsuarioWeb usuarioWeb)
        {
            

            // Unlike RegisterUsuario, this path opens no transaction and does no person lookup.
            var svc = new UsuarioService(_webfeelDBContext);

            usuarioWeb.HashedPassword = SecurityService.HashPassword(usuarioWeb.Clave);

            usuarioWeb = svc.CrearUsuarioWeb(usuarioWeb);

            return Ok(usuarioWeb);
        }






        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> RegisterAgendableFromExternal(RegisterAgendableDTO agendableDTO)
        {
            // A null DTO, a null Agendable, or a null or empty Sedes list throws
            // BusinessException, which becomes a 400.
            if (agendableDTO?.Agendable == null || agendableDTO?.Sedes == null || agendableDTO.Sedes.Any() == false)
                throw new BusinessException(Textos.ParametrosIncorrectos);

            var userServices = new UserServices(_webfeelDBContext);
            var entity = userServices.RegisterAgendableFromExternal(agendableDTO);

            return Ok(entity); 

        }


        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> RegisterAgendable(RegisterAgendableDTO agendableDTO)
        {
            if (agendableDTO?.Agendable == null || agendableDTO?.Sedes == null || agendableDTO.Sedes.Any() == false)
                throw new BusinessException(Textos.ParametrosIncorrectos);

            var userServices = new UserServices(_webfeelDBContext);
            var entity = userServices.RegisterAgendable(agendableDTO);

            return Ok(entity);
        }

       

        /// <summary>
        /// Bound from the JSON request body through public fields.
        /// </summary>
        public class ChangePasswordParams
        {
            public string currentPassword;
            public string newPassword;
        }

        [AllowAnonymous]
        [HttpPost]
        public async Task<IHttpActionResult> ChangePassword(string user, [FromBody] ChangePasswordParams claves)
        {
            var repo = new WebfeelRepository(_webfeelDBContext);
            // A missing body leaves both passwords null.
            string currentPassword = claves?.currentPassword, newPassword = claves?.newPassword;

           
 
             // SingleOrDefault gives null when no user has this alias and throws when more than
             // one does.
             var usuario = repo.Users.GetByAlias(user).SingleOrDefault();

            usuario = Zenmevo.Webfeel.Application.AppConfig.Mappers.UsuarioParseXML(usuario);

            // An unknown user and a wrong current password produce the same message.
            if (usuario == null || 
                !SecurityService.VerifyHashedPassword( usuario.HashedPassword , currentPassword)
                )
                    throw new BusinessException("The user name or password is incorrect.");

            // The alias from the request fills in a mapped user that has none.
            if (usuario.Alias == null)
                usuario.Alias = user;

            usuario.Clave = newPassword;

          await repo.Users.UpdateAsync(usuario).ConfigureAwait(false);

            return Ok();
        }

        /// <summary>
        /// Turns an IdentityResult into an action result: null gives a 500, a failure gives a 400
        /// listing its errors in ModelState, and success gives null, meaning no error.
        /// </summary>
        private IHttpActionResult GetErrorResult(IdentityResult result)
        {
            if (result == null)
            {
                return InternalServerError();
            }

            if (!result.Succeeded)
            {
                if (result.Errors != null)
                {
                    foreach (string error in result.Errors)
                    {
                        ModelState.AddModelError("", error);
                    }
                }

                if (ModelState.IsValid)
                {
                    // No ModelState errors are available to send, so just return an empty BadRequest.
                    return BadRequest();
                }

                return BadRequest(ModelState);
            }

            return null;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The shared context is disposed only on an explicit dispose, not during
                // finalization.
                _webfeelDBContext.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
