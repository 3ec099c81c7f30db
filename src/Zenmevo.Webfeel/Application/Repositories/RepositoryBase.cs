using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;

namespace Zenmevo.Webfeel.Application.Repositories
{
    /// <summary>Consultas sobre la conexión y la transacción del DBContext.</summary>
    public abstract class RepositoryBase
    {
        protected readonly DBContext dbContext;

        protected RepositoryBase(DBContext dbContext)
        {
            this.dbContext = dbContext;
        }

        /// <summary>Roles con los datos de su persona; las columnas se llaman como las propiedades de EntityRole/PersonRole.</summary>
        protected const string SelectRoles = @"SELECT er.EntRoleID, er.EntityID, er.RoleID, CAST(er.ConsolidatedXML AS nvarchar(max)) AS ConsolidatedXml, er.DateFrom, er.DateTo,
 p.Names, p.FatherSurname, p.SurNames, p.DOB, p.Sex AS Sexo
 FROM EntityRole er LEFT JOIN Person p ON p.EntityID = er.EntityID ";

        /// <summary>El valor de texto de un XPath simple dentro de una columna XML.</summary>
        protected static string XmlValue(string column, string xpath) =>
            column + ".value('(" + xpath.Replace("'", "''") + "/text())[1]', 'nvarchar(200)')";

        /// <summary>
        /// ToList reads every row before returning, so the next command can use the same
        /// connection. Every command runs in dbContext.Transaction when one is open.
        /// </summary>
        protected List<T> Query<T>(string sql, object param = null) =>
            dbContext.Connection.Query<T>(sql, param, dbContext.Transaction).ToList();

        protected int Execute(string sql, object param = null) =>
            dbContext.Connection.Execute(sql, param, dbContext.Transaction);

        protected T ExecuteScalar<T>(string sql, object param = null) =>
            dbContext.Connection.ExecuteScalar<T>(sql, param, dbContext.Transaction);

        /// <summary>Hace el trabajo en la transacción del DBContext; si no había una, la abre y la confirma al terminar o, ante un error, la deshace.</summary>
        protected void InTransaction(Action work) => InTransaction(() => { work(); return true; });

        /// <summary>Como InTransaction(Action), para un trabajo que devuelve un resultado.</summary>
        protected T InTransaction<T>(Func<T> work)
        {
            // Only the call that found no transaction commits or rolls back. Nested calls leave
            // that to the outermost one.
            bool propia = dbContext.Transaction == null;
            dbContext.BeginTransaction();
            try
            {
                T resultado = work();
                if (propia) dbContext.CommitTransaction();
                return resultado;
            }
            catch
            {
                if (propia) dbContext.RollbackTransaction();
                // Rethrows the original exception after the rollback.
                throw;
            }
        }

        /// <summary>Una página (desde la fila start, hasta limit filas) de "SELECT columns fromWhere ORDER BY orderBy", con el total.</summary>
        protected PagedList<T> Page<T>(string columns, string fromWhere, string orderBy, object param, int start, int limit) => new PagedList<T>
        {
            Total = ExecuteScalar<int>("SELECT COUNT(1) " + fromWhere, param),
            Items = Query<T>("SELECT " + columns + " " + fromWhere + " ORDER BY " + orderBy + " OFFSET " + Math.Max(0, start) + " ROWS FETCH NEXT " + Math.Max(1, limit) + " ROWS ONLY", param)
        };

        /// <summary>Roles de un tipo, con sus datos leídos del XML.</summary>
        protected List<T> QueryRoles<T>(string where, object param = null) where T : EntityRole
        {
            // The where text is appended directly after SelectRoles, so it must start with WHERE.
            // ReadXml fills each role from its XML.
            var roles = Query<T>(SelectRoles + where, param);
            roles.ForEach(r => r.ReadXml());
            return roles;
        }

        /// <summary>El rol de ese tipo de la entidad, vigente o no.</summary>
        protected T GetRole<T>(string entityID, Roles role) where T : EntityRole =>
            QueryRoles<T>("WHERE er.RoleID = @role AND er.EntityID = @entityID", new { role = (int)role, entityID }).FirstOrDefault();

        /// <summary>Crea la fila Entity si todavía no existe.</summary>
        protected void EnsureEntity(string entityID) =>
            Execute("INSERT INTO Entity (EntityID) SELECT @entityID WHERE NOT EXISTS (SELECT 1 FROM Entity WHERE EntityID = @entityID)", new { entityID });

        /// <summary>Guarda un rol nuevo con sus datos escritos en el XML y su DateTo (y su entidad, con un EntityID nuevo si no tiene); le asigna el EntRoleID.</summary>
        protected void InsertRole(EntityRole role)
        {
            // The Entity row is ensured before the EntityRole insert that references it.
            role.EntityID = role.EntityID ?? Guid.NewGuid().ToString();
            EnsureEntity(role.EntityID);
            // Writes the current properties into ConsolidatedXml before it is saved.
            role.WriteXml();
            // OUTPUT INSERTED.EntRoleID returns the new key from the insert itself.
            role.EntRoleID = ExecuteScalar<int>("INSERT INTO EntityRole (EntityID, RoleID, ConsolidatedXML, DateTo) OUTPUT INSERTED.EntRoleID VALUES (@EntityID, @RoleID, @ConsolidatedXml, @DateTo)",
                new { role.EntityID, role.RoleID, role.ConsolidatedXml, role.DateTo });
        }
        /// <summary>Roles de ese tipo que cumplen la condición (sobre er. y p.; puede terminar en ORDER BY).</summary>
        protected List<T> QueryRole<T>(Roles role, string condition = null, object param = null) where T : EntityRole
        {
            // The parameter name "role" is taken by this method. A caller's own "role" value is
            // replaced.
            var parameters = new DynamicParameters(param);
            parameters.Add("role", (int)role);
            return QueryRoles<T>("WHERE er.RoleID = @role" + (string.IsNullOrEmpty(condition) ? "" : " AND " + condition), parameters);
        }

        /// <summary>Intercalación explícita para comparar ids de texto entre tablas, cuando UseCollate la pide.</summary>
        protected static string Collate(bool useCollate) => useCollate ? " COLLATE SQL_Latin1_General_CP1_CI_AS" : "";

        /// <summary>SELECT de la columna de las agendas abiertas (o vigentes en @fechaHora) con los filtros que se den.</summary>
        protected static string SelectAgendas(string columna, bool porFecha, int? sede, int? especialidad, int? agendable) =>
            "SELECT a." + columna + " FROM Agenda a WHERE " + (porFecha ? "a.DateFrom <= @fechaHora AND (a.DateTo IS NULL OR a.DateTo >= @fechaHora)" : "(a.DateTo IS NULL OR a.DateTo >= CAST(GETDATE() AS date))")
            + FiltrosAgenda(sede, especialidad, agendable);

        /// <summary>Condición sobre la agenda a: es de la sede @sede y tiene a @especialidad y a @agendable, según los filtros que se den.</summary>
        protected static string FiltrosAgenda(int? sede, int? especialidad, int? agendable) =>
            (sede != null ? " AND a.SedeID = @sede" : "")
            + (especialidad != null ? " AND a.ID IN (SELECT AgendaID FROM AgendaEspecialidad WHERE EspecialidadID = @especialidad)" : "")
            + (agendable != null ? " AND a.ID IN (SELECT AgendaID FROM AgendaAgendable WHERE AgendableID = @agendable)" : "");
    }
}
