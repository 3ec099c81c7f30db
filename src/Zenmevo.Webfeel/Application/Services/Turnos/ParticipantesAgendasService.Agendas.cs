using System.Collections.Generic;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    public partial class ParticipantesAgendasService
    {
        /// <summary>Participantes de las agendas vigentes desde hoy en sedes de las empresas; las agendas no tienen coberturas ni pacientes propios, así que esos filtros no las restringen.</summary>
        public ParticipantesAgenda Get(int? sedeID, int? especialidadID, int? agendableID, int? coberturaID, int? planID, int? pacienteID, bool paraWeb, bool datosCompletos, List<string> empresas) =>
            new AgendasRepository(dbContext).GetParticipantes(sedeID, especialidadID, agendableID, paraWeb, datosCompletos, empresas);
    }
}
