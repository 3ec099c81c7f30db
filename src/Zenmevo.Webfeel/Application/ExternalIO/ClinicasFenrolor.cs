/*
 * Reads and writes patients in a company's external system over a connection the caller supplies.
 * ExternalPatient is the shared shape, and the coverage, plan and affiliate values are exposed
 * through virtual members that the SGH row type overrides. ClinicasFenrolorIOFactory creates
 * PacientesSGHIO, which maps the PACIENTES table onto that shape. It returns the numeric patient
 * id as text, both when searching and when inserting.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Application.ExternalIO.ClinicasFenrolor.Models;
using Zenmevo.Webfeel.Application.ExternalIO.Models;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.ExternalIO.Models
{
    /// <summary>Un paciente tal como lo guarda el sistema externo de una empresa; ExternalID es su código allí.</summary>
    public class ExternalPatient
    {
        public string ExternalID { get; set; }
        public string TipoDoc { get; set; }
        public string NroDoc { get; set; }
        public string Nombre { get; set; }
        public string Apellido { get; set; }
        public DateTime? FechaNacimiento { get; set; }
        public string Sexo { get; set; }
        public string Email { get; set; }
        public string Telefono { get; set; }
        /// <summary>
        /// The base type has no coverage data and returns null; the SGH row type supplies these
        /// values from its own columns.
        /// </summary>
        public virtual string CoberturaExternalID => null;
        public virtual string PlanExternalID => null;
        public virtual string NroAfiliado => null;
    }
}

namespace Zenmevo.Webfeel.Application.ExternalIO
{
    /// <summary>Pacientes en la base del sistema externo de una empresa.</summary>
    public abstract class PacientesExternalIO
    {
        /// <summary>
        /// The instance only uses this connection; it never opens, closes or disposes it.
        /// </summary>
        protected readonly IDbConnection connection;

        protected PacientesExternalIO(IDbConnection connection)
        {
            this.connection = connection;
        }

        public abstract List<ExternalPatient> SearchPacienteByDoc(string tipoDoc, string nroDoc);
        public abstract List<ExternalPatient> SearchPacienteBySocio(string nroSocio);
        /// <summary>Da de alta el paciente y devuelve su código externo.</summary>
        public abstract string Insert(Paciente paciente);
        public abstract void Update(string externalID, Paciente paciente);
    }
}

namespace Zenmevo.Webfeel.Application.ExternalIO.ClinicasFenrolor.Models
{
    /// <summary>Fila de la tabla PACIENTES del SGH de las clínicas.</summary>
    public class PacienteSGH : ExternalPatient
    {
        public int paciente_id { get; set; }
        public int? cobertura_id { get; set; }
        public string planes { get; set; }
        public string nro_afiliado { get; set; }
        public string nro_socio { get; set; }
        /// <summary>
        /// A null cobertura_id stays null rather than becoming an empty string.
        /// </summary>
        public override string CoberturaExternalID => cobertura_id?.ToString();
        public override string PlanExternalID => planes;
        public override string NroAfiliado => nro_afiliado;
    }
}

namespace Zenmevo.Webfeel.Application.ExternalIO.ClinicasFenrolor
{
    /// <summary>Fábrica de ExternalIO para las clínicas cuyo sistema externo es el SGH.</summary>
    public class ClinicasFenrolorIOFactory : ExternalIOFactory
    {
        /// <summary>
        /// Each call creates a new reader over the given connection.
        /// </summary>
        public override PacientesExternalIO GetPacientesExternalIO(IDbConnection connection) => new PacientesSGHIO(connection);
    }

    /// <summary>Pacientes del SGH: tabla PACIENTES (db/SGH.sql describe su forma).</summary>
    public class PacientesSGHIO : PacientesExternalIO
    {
        public PacientesSGHIO(IDbConnection connection) : base(connection) { }

        /// <summary>
        /// The id is selected twice, once cast to text as ExternalID and once raw as paciente_id.
        /// Results are ordered by id and returned as the base type. Every value passes as a Dapper
        /// parameter, and only the WHERE text is concatenated.
        /// </summary>
        private List<ExternalPatient> Query(string where, object param) => connection.Query<PacienteSGH>(
            @"SELECT CAST(paciente_id AS nvarchar(20)) AS ExternalID, paciente_id, tipo_doc AS TipoDoc, nro_doc AS NroDoc, nombre AS Nombre, apellido AS Apellido,
 fecha_nac AS FechaNacimiento, sexo AS Sexo, email AS Email, telefono AS Telefono, cobertura_id, planes, nro_afiliado, nro_socio FROM PACIENTES " + where + " ORDER BY paciente_id", param)
            .Cast<ExternalPatient>().ToList();

        /// <summary>
        /// A blank document type searches by number alone; otherwise UPPER on both sides makes the
        /// type comparison ignore case. Several patients may match.
        /// </summary>
        public override List<ExternalPatient> SearchPacienteByDoc(string tipoDoc, string nroDoc) => string.IsNullOrWhiteSpace(tipoDoc)
            ? Query("WHERE nro_doc = @nroDoc", new { nroDoc })
            : Query("WHERE nro_doc = @nroDoc AND UPPER(tipo_doc) = UPPER(@tipoDoc)", new { tipoDoc, nroDoc });

        public override List<ExternalPatient> SearchPacienteBySocio(string nroSocio) => Query("WHERE nro_socio = @nroSocio", new { nroSocio });

        private static object Campos(Paciente p, string externalID = null)
        {
            // Only the first document and the first coverage's affiliate number are written.
            var doc = p.Documentos?.FirstOrDefault();
            // A birth date with a year of 1800 or earlier, such as default(DateTime) with year 1,
            // is sent as NULL.
            return new
            {
                id = externalID, tipo = doc?.Type, nro = doc?.Value, p.Names, p.SurNames, dob = p.DOB.Year > 1800 ? p.DOB : (DateTime?)null, p.Sexo, p.Email,
                p.TelefonoCelular, afiliado = p.Coberturas?.FirstOrDefault()?.NroAfiliado
            };
        }

        /// <summary>
        /// The new identity is returned as text; for example, 4521 becomes "4521", in the same form
        /// Query gives ExternalID. cobertura_id, planes and nro_socio are not written.
        /// </summary>
        public override string Insert(Paciente paciente) => connection.ExecuteScalar<int>(
            @"INSERT INTO PACIENTES (tipo_doc, nro_doc, nombre, apellido, fecha_nac, sexo, email, telefono, nro_afiliado)
 VALUES (@tipo, @nro, @Names, @SurNames, @dob, @Sexo, @Email, @TelefonoCelular, @afiliado); SELECT CAST(SCOPE_IDENTITY() AS int)", Campos(paciente)).ToString();

        /// <summary>
        /// The document and the affiliate number are not changed; the row is chosen by the external
        /// id passed in.
        /// </summary>
        public override void Update(string externalID, Paciente paciente) => connection.Execute(
            @"UPDATE PACIENTES SET nombre = @Names, apellido = @SurNames, fecha_nac = @dob, sexo = @Sexo, email = @Email, telefono = @TelefonoCelular
 WHERE paciente_id = @id", Campos(paciente, externalID));
    }
}
