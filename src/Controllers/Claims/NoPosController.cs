/*
 * Declares a Claims controller with no members beyond those inherited from WAController.
 */
using System.Net.Http;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Claims
{
    public class NoPosController : WAController
    {
    }
}
