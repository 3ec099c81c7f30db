using System.Linq;
using System.Threading.Tasks;
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;

namespace Zenmevo.PrestadoresAPI.Services
{
    /// <summary>
    /// Provisorio, mientras UserServices.cs no está unido al proyecto (lo une el trabajo de cuentas, issue 3): su constructor y el
    /// AdjustQueryCriteriaByUser que se agregó al final de UserServices.cs, para que AuthorizationController.Query compile.
    /// Quien una UserServices.cs borra este archivo.
    /// </summary>
    public class UserServices
    {
        private readonly DBContext webfeelDBContext;

        public UserServices(DBContext webfeelDBContext)
        {
            this.webfeelDBContext = webfeelDBContext;
        }

        public Task<QueryCriteria> AdjustQueryCriteriaByUser(QueryCriteria criteria)
        {
            criteria.ProviderIDs = new WebfeelRepository(webfeelDBContext).Prestadores.GetByUsuario(criteria.UserID).Select(p => p.EntRoleID).ToList();
            return Task.FromResult(criteria);
        }
    }
}
