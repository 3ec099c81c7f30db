using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Zenmevo.Webfeel.Application.ExternalIO.Models;
using Zenmevo.Webfeel.Application.ExternalIO.Services;
using Zenmevo.Webfeel.Application.Repositories;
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

        /// <summary>Conexión (sin abrir) a la base del sistema externo de la empresa: su ConnectionString, con la base BD si la nombra.</summary>
        public virtual IDbConnection GetExternalConnection(Empresa empresa)
        {
            var builder = new SqlConnectionStringBuilder(empresa.ConnectionString);
            if (!string.IsNullOrWhiteSpace(empresa.BD)) builder.InitialCatalog = empresa.BD;
            return new SqlConnection(builder.ConnectionString);
        }

        /// <summary>Lectura y escritura de pacientes en el sistema externo de esa conexión; cada fábrica concreta da la suya.</summary>
        public virtual PacientesExternalIO GetPacientesExternalIO(IDbConnection connection) =>
            throw new NotSupportedException("ExternalIO mal configurado: " + GetType().FullName + " no lee pacientes externos");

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
    /// <summary>Pacientes de los sistemas externos de las empresas: importarlos, exportarlos y mantenerlos al día. Cada paciente
    /// queda relacionado (SistemaExternoPaciente) con la empresa, con su código externo.</summary>
    public class PacientesExternalServices
    {
        protected readonly DBContext dbContext;

        public PacientesExternalServices(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        private static ExternalIOFactory Factory => AppConfig.Instance.ExternalIOFactory;

        private T EnEmpresa<T>(Empresa empresa, Func<PacientesExternalIO, T> accion)
        {
            using (var connection = Factory.GetExternalConnection(empresa))
                return accion(Factory.GetPacientesExternalIO(connection));
        }

        /// <summary>
        /// Trae el paciente del primer sistema externo que lo tenga (por documento, o por número de socio si el tipo es NROSOC;
        /// sin empresas, las que tienen ConnectionString), lo da de alta si no existe y lo relaciona con la empresa.
        /// </summary>
        public Paciente ImportOne(GenericIdentifier identificador, IEnumerable<Empresa> empresas, string usuario = null)
        {
            foreach (var empresa in empresas ?? new WebfeelRepository(dbContext).Empresas.GetAll().Where(e => e.TieneConnectionString))
            {
                var externo = EnEmpresa(empresa, io => identificador.Type == "NROSOC" ? io.SearchPacienteBySocio(identificador.Value) : io.SearchPacienteByDoc(identificador.Type, identificador.Value)).FirstOrDefault();
                if (externo == null) continue;
                var pacientes = new PatientRepository(dbContext);
                var paciente = pacientes.Search(externo.NroDoc, externo.TipoDoc, pageSize: 1).FirstOrDefault();
                if (paciente == null)
                {
                    paciente = Nuevo(externo, empresa);
                    new PatientService(dbContext).Create(paciente, AppConfig.Instance.AppName, null);
                }
                pacientes.RelacionarSistemaExterno(empresa.EntityID, paciente, externo.ExternalID);
                return paciente;
            }
            throw new BusinessException("No se encontró el paciente en los sistemas externos.");
        }

        private Paciente Nuevo(ExternalPatient externo, Empresa empresa)
        {
            var cobertura = externo.CoberturaExternalID == null ? null : new CoberturasRepository(dbContext, "DENOMINACION").GetByExternalID(externo.CoberturaExternalID, empresa.EntityID).FirstOrDefault();
            var plan = cobertura == null || externo.PlanExternalID == null ? null : new PlanesRepository(dbContext, "PLAN").GetByExternalID(externo.PlanExternalID, cobertura.EntRoleID, empresa.EntityID).FirstOrDefault();
            return new Paciente
            {
                Names = externo.Nombre,
                SurNames = externo.Apellido,
                DOB = externo.FechaNacimiento ?? default(DateTime),
                Sexo = externo.Sexo,
                Email = externo.Email,
                TelefonoCelular = externo.Telefono,
                Documentos = new List<GenericIdentifier> { new GenericIdentifier { Type = externo.TipoDoc, Value = externo.NroDoc } },
                Coberturas = cobertura == null ? new List<CoberturaPaciente>() : new List<CoberturaPaciente> { new CoberturaPaciente { FinanciadorID = cobertura.EntRoleID, PlanID = plan?.EntRoleID, NroAfiliado = externo.NroAfiliado } },
            };
        }

        /// <summary>Da de alta el paciente en cada sistema externo que no lo tenga; devuelve un aviso por empresa que falló.</summary>
        public List<string> CreatePatient(Paciente paciente, IEnumerable<Empresa> empresas) =>
            Sincronizar(paciente, empresas, (io, externo) => externo?.ExternalID ?? io.Insert(paciente));

        /// <summary>Actualiza el paciente en cada sistema externo que lo tenga; devuelve un aviso por empresa que falló o no lo tiene.</summary>
        public List<string> UpdatePatient(Paciente paciente, IEnumerable<Empresa> empresas, bool useCollate) =>
            Sincronizar(paciente, empresas, (io, externo) =>
            {
                if (externo == null) throw new BusinessException("el paciente no existe en su sistema");
                io.Update(externo.ExternalID, paciente);
                return externo.ExternalID;
            });

        private List<string> Sincronizar(Paciente paciente, IEnumerable<Empresa> empresas, Func<PacientesExternalIO, ExternalPatient, string> accion)
        {
            var avisos = new List<string>();
            var doc = paciente.Documentos?.FirstOrDefault();
            var pacientes = new PatientRepository(dbContext);
            foreach (var empresa in empresas)
            {
                try
                {
                    var externalID = EnEmpresa(empresa, io => accion(io, doc == null ? null : io.SearchPacienteByDoc(doc.Type, doc.Value).FirstOrDefault()));
                    pacientes.RelacionarSistemaExterno(empresa.EntityID, paciente, externalID);
                }
                catch (Exception ex)
                {
                    avisos.Add($"No se pudo sincronizar el paciente con {empresa.Description ?? empresa.EntityID}: {ex.Message}");
                }
            }
            return avisos;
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

        /// <summary>Si las especialidades que el agendable puede atender en la sede las dicen sus agendas vigentes allí; sin ellas, puede atender todas.</summary>
        public virtual bool HayQueBuscarEspecialidadesDisponibles(int sedeID, int agendableID) => GetEspecialidadesDisponiblesBySedeAgendable(sedeID, agendableID).Any();

        /// <summary>Especialidades que el agendable atiende en la sede, según sus agendas vigentes.</summary>
        public virtual IEnumerable<Especialidad> GetEspecialidadesDisponiblesBySedeAgendable(int sedeID, int agendableID) =>
            new AgendasRepository(dbContext).GetParticipantes(sedeID, null, agendableID, false, true, null).Especialidades;
    }
}
