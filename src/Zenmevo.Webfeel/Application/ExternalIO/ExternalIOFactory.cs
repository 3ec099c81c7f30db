using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.ExternalIO
{
    /// <summary>
    /// Crea los servicios que leen y escriben en los sistemas externos de las empresas (historias clínicas, padrones).
    /// La clase concreta la nombran los settings ExternalIOAssembly y ExternalIOFactoryType.
    /// </summary>
    public class ExternalIOFactory
    {
        public virtual PacientesExternalServices GetPacientesExternalServices(DBContext dbContext) => new PacientesExternalServices(dbContext);

        public virtual TurnosExternalServices GetTurnosExternalServices(DBContext dbContext) => new TurnosExternalServices(dbContext);

        internal static ExternalIOFactory Create(WebfeelSettings settings)
        {
            if (string.IsNullOrWhiteSpace(settings?.ExternalIOFactoryType)) return new ExternalIOFactory();
            var type = Type.GetType(settings.ExternalIOFactoryType + (string.IsNullOrWhiteSpace(settings.ExternalIOAssembly) ? "" : ", " + settings.ExternalIOAssembly), true);
            return (ExternalIOFactory)Activator.CreateInstance(type);
        }
    }
}

namespace Zenmevo.Webfeel.Application.ExternalIO.Services
{
    /// <summary>Pacientes de los sistemas externos de las empresas.</summary>
    public class PacientesExternalServices
    {
        protected readonly DBContext dbContext;

        public PacientesExternalServices(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }
    }

    /// <summary>Datos de turnos que viven en los sistemas externos de las empresas.</summary>
    public class TurnosExternalServices
    {
        protected readonly DBContext dbContext;

        public TurnosExternalServices(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        /// <summary>Si las especialidades que el agendable puede atender en la sede las dice el sistema externo; sin él, puede atender todas.</summary>
        public virtual bool HayQueBuscarEspecialidadesDisponibles(int sedeID, int agendableID) => false;

        /// <summary>Especialidades que el agendable atiende en la sede, según sus agendas vigentes.</summary>
        public virtual IEnumerable<Especialidad> GetEspecialidadesDisponiblesBySedeAgendable(int sedeID, int agendableID) =>
            new AgendasRepository(dbContext).GetParticipantes(sedeID, null, agendableID, false, true, null).Especialidades;
    }
}
