/*
 * Holds the numeric role codes kept in EntityRole.RoleID, the relation types kept by name in
 * EntityRelation.RelationType, and Motivo, a reason with a text Id and a description.
 */
namespace Zenmevo.Webfeel.Models.Enums
{
    /// <summary>Roles de EntityRole.RoleID.</summary>
    public enum Roles
    {
        Administrador = 1,
        Paciente = 10,
        PacientePreexistente = 11,
        Agendable = 200,
        PrestadorIndividual = 201,
        AdministracionTurnos = 210,
        Efector = 300,
        Profesional = 403,
        ProfesionalAsociado = 404,
        ProfesionalMatriculado = 405,
        ProfesionalSalud = 406,
        Especialidad = 500,
        Cobertura = 600,
        Plan = 601,
        ObraSocial = 602,
        Prestador = 610,
        Webservice = 700,
        FENROLOR = 701,
        OperacionesFenrolorClinicas = 702,
        Consulta = 800,
        Empresa = 995,
        Sede = 994,
        /// <summary>
        /// Usuario and UserON share 998, so they compare equal and a stored 998 cannot tell them
        /// apart.
        /// </summary>
        Usuario = 998,
        UserON = 998,
        Guest = 999
    }

    /// <summary>Tipos de EntityRelation.RelationType (se guardan por nombre).</summary>
    public enum RelationTypes
    {
        /// <summary>
        /// Because these are saved by name, renaming a member changes the stored text, while
        /// reordering only shifts the implicit numbers 0 to 7.
        /// </summary>
        InstanciaSede,
        PrestacionMedica,
        SedeAgendable,
        SistemaExternoAgendable,
        SistemaExternoPaciente,
        SistemaExternoProfesional,
        SistemaExternoSede,
        UsuarioPermisoEmpresa
    }

    public class Motivo
    {
        public string Id { get; set; }
        public string Descripcion { get; set; }
    }
}
