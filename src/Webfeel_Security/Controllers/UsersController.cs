/*
 * Web API controller with only a parameterless constructor; it exposes no actions.
 */
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.EntityFramework;
using Microsoft.Owin;
using Zenmevo.TurnosAG2019.Security.Infrastructure;
using Zenmevo.TurnosAG2019.Security.Repository;
using System.Web;
using System.Web.Http;

namespace Security.Controllers
{
    public class UsersController : ApiController
    {


        /// <summary>
        /// The parameterless constructor lets the default activator create the controller.
        /// </summary>
        public UsersController()
        {

        }



    }
}
