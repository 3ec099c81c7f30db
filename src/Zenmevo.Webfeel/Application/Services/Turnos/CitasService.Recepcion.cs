using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Application.Services.Acts;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    public partial class CitasService
    {
        /// <summary>Completa cada cita con su paciente y sus datos personales.</summary>
        public void CompletarPaciente(IEnumerable<Cita> citas)
        {
            var repository = new PatientRepository(dbContext);
            var pacientes = new Dictionary<int, Paciente>();
            foreach (var cita in citas.Where(c => c.PacienteID != null))
            {
                int id = cita.PacienteID.Value;
                // Each patient is read once, even when several citas share it. A null result is
                // cached too, so a missing patient is not looked up again.
                if (!pacientes.ContainsKey(id)) pacientes[id] = repository.GetConDatosPers(id);
                // A missing patient leaves an empty list, not null. Citas without PacienteID keep
                // their Pacientes untouched.
                cita.Pacientes = pacientes[id] == null ? new List<Paciente>() : new List<Paciente> { pacientes[id] };
            }
        }
    
        /// <summary>El consentimiento de videoconsulta del paciente de la cita (el primero de Pacientes): cuándo lo aceptó. Si la cita ya lo tenía, lo renueva.</summary>
        public async Task<Act> SetConsultaRemotaDisclaimer(Cita cita)
        {
            // Fails before any query when the act type is not configured.
            int actType = AppConfig.Instance.ActTypeIDDisclaimerVideoConsulta ?? throw new BusinessException(Textos.AplicacionMalConfigurada);
            var actual = (await new CitasRepository(dbContext).GetActsAsync(cita.ID).ConfigureAwait(false)).FirstOrDefault(a => a.ActTypeID == actType);
            var xml = new XDocument(new XElement("ACT", new XElement("IdCita", cita.ID), new XElement("FechaAceptacion", DateTime.Now)));
            // Passing the act already there makes GuardarActo update it, so a cita holds one act
            // of this type.
            return GuardarActo(cita.ID, actType, xml, cita.Pacientes?.FirstOrDefault()?.EntRoleID, actual);
        }

        /// <summary>Crea el acto de la cita, de ese tipo y según su esquema, con la participación del paciente; o, si se da el actual, lo actualiza (su versión anterior queda guardada).</summary>
        internal Act GuardarActo(int idCita, int actTypeID, XDocument xml, int? paciente, Act actual)
        {
            var acts = new ActService(dbContext);
            if (actual != null)
            {
                actual.XMLData = xml;
                actual.LastUpdateDT = DateTime.Now;
                actual.Participation = null;
                acts.UpdateAct(actual);
                return acts.Get(actual.ActID);
            }
            var act = Act.NewAct(actTypeID);
            // The act starts at its creation time.
            act.ActDateFrom = act.CreationDT;
            act.XSDPath = new Repositories.ActTypesRepository(dbContext).Get(actTypeID)?.ActTypeSchema;
            act.XMLData = xml;
            if (paciente != null) act.Participation.Add(new Participation { EntRoleID = paciente.Value, ParticipationType = (int)ParticipacionTipo.Paciente });
            // The insert and the link to the cita run as one unit, so neither the act nor the link
            // is kept without the other.
            InTransaction(() =>
            {
                acts.Insert(act);
                new CitasRepository(dbContext).RelacionarActo(idCita, act.ActID);
            });
            return acts.Get(act.ActID);
        }
    }
}
