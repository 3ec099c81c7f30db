using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using System.Collections.Generic;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Turnos
{
    public class EspecialidadesController : WAController
    {
        /// <summary>
        /// Retorna todas las especialidades existentes
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Especialidad> GetAll()
        {
            // No filters and no company scope apply here; every especialidad is returned.
            var especialidades = new Especialidades(dbContext);
            return especialidades.GetAll();
        }

        /// <summary>
        /// Retorna especialidades que cumplan con los filtros elegidos. Los filtros son opcionales.
        /// </summary>
        /// <param name="agendable">Agendable</param>
        /// <param name="sede">Sede</param>
        /// <param name="datosCompletos">Si es true, especialidades con entityID, name y códigos</param>
        /// <returns></returns>
        public IEnumerable<Especialidad> Get(int? agendable = null, int? sede = null, bool datosCompletos = false)
        {
            var participantesAgendasService = new ParticipantesAgendasService(dbContext);

            // A null sede or agendable leaves that filter off. Unlike the agendables lookup, no
            // company list or collation flag is passed.
            return participantesAgendasService.GetEspecialidades(false, sede: sede, agendable: agendable, datosCompletos: datosCompletos);
        }
    }
}
