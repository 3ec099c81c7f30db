/*
 * Registers a professional ("agendable") together with its person record, optional user, sedes,
 * empresa and linking relations, and reads identity and XML data back by EntRoleID or EntityID.
 * The two registration methods run the same steps in the same order inside one transaction on the
 * shared context: ensure Person, handle Usuario, ensure Agendable and Profesional, resolve sedes,
 * pick or create one Empresa, then link that empresa to the agendable and to the user. The
 * external variant also writes FENROLOR relations whose XMLData carries external IDs. The lookup
 * methods open the shared connection when needed, run a parameterized query and read the first
 * row; GetInfoCompletaMedicoByEntRoleId chains several of them and splits matrícula lists with
 * ParseMatriculas.
 */
using System;
using System.Data;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.PrestadoresAPI.Services
{
    /// <summary>
    /// Service over one DBContext that all its methods share, both for the registration
    /// transactions and for the raw ADO.NET commands.
    /// </summary>
    public class UserServices
    {
        /// <summary>
        /// Shared context: BeginTransaction/CommitTransaction and every repository and raw command
        /// in this class go through it.
        /// </summary>
        private readonly DBContext webfeelDBContext;

        /// <summary>
        /// The caller supplies the context, and this class never disposes it.
        /// </summary>
        public UserServices(DBContext webfeelDBContext)
        {
            this.webfeelDBContext = webfeelDBContext;
        }

        /// <summary>
        /// Upserts everything for an agendable arriving from the external system. It reuses
        /// existing rows found by EntityID, user alias or sede ExternalID, so sending the same
        /// payload twice adds no second Person, Agendable, Profesional or relation. It returns the
        /// stored agendable, which on a repeat call is the row already in the database with
        /// ExtraInfo refreshed.
        /// </summary>
        public Agendable RegisterAgendableFromExternal(RegisterAgendableDTO agendableDTO)
        {

               /*
             * Lo primero que se hace es setear el guid de la entidad y luego fijarse si ya existe en la base
             * si ya existe no voy a crear el agendable de nuevo
             */
            webfeelDBContext.BeginTransaction();

            // Built over the same context on which the transaction was just begun.
            WebfeelRepository repository = new WebfeelRepository(webfeelDBContext);
            // A missing EntityID gets a fresh GUID. Person, Usuario (when new), Agendable and
            // Profesional all key on this one value.
            agendableDTO.Agendable.EntityID = agendableDTO.Agendable.EntityID ?? Guid.NewGuid().ToString();

            // The Person is only created when absent; an existing person's names, DOB and Sexo are
            // left unchanged.
            if (repository.Persons.Get(agendableDTO.Agendable.EntityID) == null)
            {
                repository.Persons.Create(new Person
                {
                    EntityID = agendableDTO.Agendable.EntityID,
                    SurNames = agendableDTO.Agendable.SurNames,
                    Names = agendableDTO.Agendable.Names,
                    DOB = agendableDTO.Agendable.DOB,
                    Sexo = agendableDTO.Agendable.Sexo
                });
            }

            // The user is optional; without it the user-permission relation further down is
            // skipped too.
            if (agendableDTO.Usuario != null)
            {
                // Alias decides whether the user exists; when several users share the alias, the
                // first one is taken.
                Usuario existUsuario = repository.Users.GetByAlias(agendableDTO.Usuario.Alias).FirstOrDefault();
                if (existUsuario == null)
                {
                    // A new user takes the agendable's EntityID, so the person and the user share
                    // one identity.
                    agendableDTO.Usuario.EntityID = agendableDTO.Agendable.EntityID;
                    // The hash is computed from the plain Clave before the insert.
                    agendableDTO.Usuario.HashedPassword = SecurityService.HashPassword(agendableDTO.Usuario.Clave);
                    // Blocks until the insert finishes, so the user row exists before relations
                    // that point at it are written.
                    repository.Users.InsertAsync(agendableDTO.Usuario).GetAwaiter().GetResult();
                }
                else
                {
                    // The stored user replaces the incoming one, so the relation below uses the
                    // stored user's EntityID, which can differ from the agendable's.
                    agendableDTO.Usuario = existUsuario;
                }
            }



            // Lookup is by EntityID in the Agendable role.
            var existentAgendable = repository.Agendables.Get(agendableDTO.Agendable.EntityID, Roles.Agendable);

            if (existentAgendable == null)
            {
                // New agendable: the DTO's object is inserted and later returned.
                repository.Agendables.Insert(agendableDTO.Agendable);
            }
            else
            {
                // On an existing agendable, ExtraInfo is the only incoming field carried over; the
                // incoming names and other fields are dropped.
                existentAgendable.ExtraInfo = agendableDTO.Agendable.ExtraInfo;
                // From here on the stored agendable is used, including in the return value.
                agendableDTO.Agendable = existentAgendable;
            }


            // Each agendable also gets a Profesional role derived from it, created once.
            if (repository.Profesionales.Get(agendableDTO.Agendable.EntityID, Roles.Profesional) == null)
            {
                repository.Profesionales.InsertAsync(Profesional.NewFromAgendable(agendableDTO.Agendable)).GetAwaiter().GetResult();
            }


            //busco si la sede existe, sino la creo
            EntityRelation empresaValida = null;
            // Each sede is matched by ExternalID under the configured O2KSettings EntityID.
            // empresaValida keeps the result of the last sede that matched; a later match without
            // an InstanciaSede relation sets it back to null, and unmatched sedes leave it as it
            // is.
            foreach (Sede sede in agendableDTO.Sedes)
            {
                // Search is by Sede role, ExternalID, the O2K entity and the SistemaExternoSede
                // relation type.
                var sedes = repository.EntityRoles.SearchByExternalID<Sede>(Roles.Sede, "",
                    sede.ExternalID, Startup.webApiSettings.O2KSettings.EntityID,
                    RelationTypes.SistemaExternoSede);
                // With several matches, the first is used.
                if (sedes.Any())
                {
                    // The stored sede's IDs are copied onto the incoming one, so the relations
                    // below point at the existing row.
                    Sede sedeexist = sedes.First();
                    sede.EntityID = sedeexist.EntityID;
                    // EntRoleID is copied as well as EntityID.
                    sede.EntRoleID = sedeexist.EntRoleID;
                    //verificar que la sede tenga empresa para que no se genere varias empresas 
                    //luego la podriamos tomar del agendable directo 
                    empresaValida = repository.EntityRelations
                        .Get(null, (int)Roles.Empresa, sede.EntityID, (int)Roles.Sede, 
                            RelationTypes.InstanciaSede).FirstOrDefault();
                }
                else
                {
                    // An unmatched sede is inserted, getting a fresh GUID when it carries no
                    // EntityID.
                    Sede add = sede;
                    add.EntityID = add.EntityID ?? Guid.NewGuid().ToString();
                    // The sede is inserted within the same transaction.
                    repository.Sedes.Insert(sede);
                }

            }

            // Only the EntityID of empresa is read from here on.
            Empresa empresa = null;
            // No empresa found through any matched sede: a new one is created and linked to every
            // sede in the DTO, matched ones included.
            if (empresaValida == null)
            {
                //si no existe empresa, la creo y creo la relacion
                empresa = new Empresa {EntityID = Guid.NewGuid().ToString(),Description = agendableDTO.Agendable.FullName+" - FENROLOR" };    
                // Description is the agendable's FullName plus the " - FENROLOR" suffix.
                repository.Empresas.Insert(empresa);
                // Example: two incoming sedes and no empresa found gives one new Empresa and two
                // InstanciaSede relations.
                foreach (Sede sede in agendableDTO.Sedes)
                {
                    var relation = new EntityRelation()
                    {
                        EntityID = empresa.EntityID,
                        RolID = (int)Roles.Empresa,
                        EntityRelatedID = sede.EntityID,
                        RolRelatedID = (int)Roles.Sede,
                        RelationType = RelationTypes.InstanciaSede
                    };

                    // The relation links the Empresa role to the Sede role.
                    repository.EntityRelations.Insert(relation);
                }
            }
            else
            {
                // Reusing the found empresa needs only its EntityID for the relation lookups
                // below.
                empresa = new Empresa(){EntityID = empresaValida.EntityID};
            }
            

            //busco la relacion entre la empresa y el agendable

            var relationSedeAgendable =
                repository.EntityRelations.Get(empresa.EntityID, (int)Roles.Empresa, agendableDTO.Agendable .EntityID, (int)Roles.Agendable,
                    RelationTypes.SedeAgendable).FirstOrDefault();
            // The SedeAgendable relation links the empresa (not a sede) to the agendable, and is
            // only inserted when it is missing.
            if (relationSedeAgendable == null)
            {
                relationSedeAgendable = new EntityRelation()
                {
                    EntityID = empresa.EntityID,
                    RolID = (int)Roles.Empresa,
                    EntityRelatedID = agendableDTO.Agendable.EntityID,
                    RolRelatedID = (int)Roles.Agendable,
                    RelationType = RelationTypes.SedeAgendable
                };

                repository.EntityRelations.Insert(relationSedeAgendable);
            }


            /*
                * hay veces que desde el sistema externo puede venir el usuario repetido, pero con distinto entityid pero
                * un mismo alias, en dicho caso no debería generar una nueva relación
                */
            if (agendableDTO.Usuario != null)
            {
                // Keyed on the user's EntityID. For a user found by alias this is the stored
                // user's ID, so a repeated alias maps to the relation that already exists.
                EntityRelation usuarioRelation = repository.EntityRelations
                    .Get(empresa.EntityID, (int)Roles.Empresa, agendableDTO.Usuario.EntityID, (int)Roles.UserON,
                        RelationTypes.UsuarioPermisoEmpresa).FirstOrDefault();
                // The relation is written only once per empresa and user.
                if (usuarioRelation == null)
                {
                    usuarioRelation = new EntityRelation()
                    {
                        EntityID = empresa.EntityID,
                        RolID = (int)Roles.Empresa,
                        EntityRelatedID = agendableDTO.Usuario.EntityID,
                        RolRelatedID = (int)Roles.UserON,
                        RelationType = RelationTypes.UsuarioPermisoEmpresa
                    };

                    repository.EntityRelations.Insert(usuarioRelation);
                }
            }
            //traigo el externalID del xml que viene de FENROLOR para poder crear una relacción entre el profesional y el externalid de fenrolor
            if (agendableDTO.Agendable.ExtraInfo?["ExternalID"] != null && !string.IsNullOrWhiteSpace(Startup.webApiSettings.O2KSettings.EntityID) &&
                repository.EntityRelations.Get(Startup.webApiSettings.O2KSettings.EntityID, (int)Roles.FENROLOR, agendableDTO.Agendable.EntityID, (int)Roles.Agendable, RelationTypes.SistemaExternoProfesional).FirstOrDefault() == null)
            {
                // Reached only when ExtraInfo has an ExternalID, an O2K EntityID is configured and
                // the agendable has no SistemaExternoProfesional relation yet.
                var externaID = agendableDTO.Agendable.ExtraInfo?["ExternalID"];
                // The relation runs from the O2K entity in the FENROLOR role to the agendable,
                // with the external ID kept in XMLData.
                var relationExternalFenrolor = new EntityRelation()
                {
                    EntityID = Startup.webApiSettings.O2KSettings.EntityID,
                    RolID = (int)Roles.FENROLOR,
                    EntityRelatedID = agendableDTO.Agendable.EntityID,
                    RolRelatedID = (int)Roles.Agendable,
                    RelationType = RelationTypes.SistemaExternoProfesional,
                    XMLData = BuildExternalIdXml(externaID)
            };

                repository.EntityRelations.Insert(relationExternalFenrolor);
            }

            //traigo los external ids de las sedes y creo la relacion entre la sede y fenrolor
            foreach (Sede sede in agendableDTO.Sedes)
            {
                // Each sede gets a SistemaExternoSede relation from the O2K entity when one is
                // configured and no such relation exists for that sede's EntityID.
                if (!string.IsNullOrWhiteSpace(Startup.webApiSettings.O2KSettings.EntityID) &&
                    repository.EntityRelations.Get(Startup.webApiSettings.O2KSettings.EntityID, (int)Roles.FENROLOR, sede.EntityID, (int)Roles.Sede, RelationTypes.SistemaExternoSede).FirstOrDefault() == null)
                {
                    // XMLData wraps the sede's ExternalID in the same shape as the professional
                    // relation.
                    var relationExternalFenrolor = new EntityRelation()
                    {
                        EntityID = Startup.webApiSettings.O2KSettings.EntityID,
                        RolID = (int)Roles.FENROLOR,
                        EntityRelatedID = sede.EntityID,
                        RolRelatedID = (int)Roles.Sede,
                        RelationType = RelationTypes.SistemaExternoSede,
                        XMLData = BuildExternalIdXml(sede.ExternalID)
                    };

                    // This insert runs inside the open transaction like every earlier write.
                    repository.EntityRelations.Insert(relationExternalFenrolor);
                }
            }

            // The commit is reached only when no step above threw.
            webfeelDBContext.CommitTransaction();
            // This is either the newly inserted DTO agendable or the stored one with refreshed
            // ExtraInfo.
            return agendableDTO.Agendable;
        }

        /// <summary>
        /// Builds the XMLData for external-ID relations on one line. For example, 123 becomes
        /// &lt;EntityRelation&gt;&lt;ExternalID&gt;123&lt;/ExternalID&gt;&lt;/EntityRelation&gt;,
        /// and null yields an ExternalID element with empty content.
        /// </summary>
        private static string BuildExternalIdXml(object externalID)
        {
            return new XElement("EntityRelation",
                    new XElement("ExternalID", externalID?.ToString() ?? ""))
                .ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// Registers an agendable from a direct request. Unlike the external variant, an existing
        /// alias throws, sedes are matched by EntRoleID instead of ExternalID, an existing
        /// agendable is returned unchanged, and no FENROLOR relations are written.
        /// </summary>
        public Agendable RegisterAgendable(RegisterAgendableDTO agendableDTO)
        {
            webfeelDBContext.BeginTransaction();

            // Shares the context, so user creation joins this method's transaction.
            var usuarioService = new UsuarioService(webfeelDBContext);

            WebfeelRepository repository = new WebfeelRepository(webfeelDBContext);
            // A missing EntityID gets a fresh GUID, used by every record below.
            agendableDTO.Agendable.EntityID = agendableDTO.Agendable.EntityID ?? Guid.NewGuid().ToString();

            // The Person is only created when absent; an existing one is left unchanged.
            if (repository.Persons.Get(agendableDTO.Agendable.EntityID) == null)
            {
                repository.Persons.Create(new Person
                {
                    EntityID = agendableDTO.Agendable.EntityID,
                    SurNames = agendableDTO.Agendable.SurNames,
                    Names = agendableDTO.Agendable.Names,
                    DOB = agendableDTO.Agendable.DOB,
                    Sexo = agendableDTO.Agendable.Sexo
                });
            }

            if (agendableDTO.Usuario != null)
            {
                // Any user or web user with this alias aborts the registration with
                // BusinessException; this happens after the Person step, and CommitTransaction is
                // not reached.
                if (usuarioService.GetUserThenWebUserByAlias(agendableDTO.Usuario.Alias)!=null)
                {
                    throw new BusinessException(Textos.UsuarioYaExiste);
                }
                // The new user shares the agendable's EntityID.
                agendableDTO.Usuario.EntityID = agendableDTO.Agendable.EntityID;
                // The hash is computed from the plain Clave before the user is created.
                agendableDTO.Usuario.HashedPassword = SecurityService.HashPassword(agendableDTO.Usuario.Clave);
                // Creation goes through UsuarioService and not through the repository.
                usuarioService.CrearUsuario(agendableDTO.Usuario);

            }



            // Lookup is by EntityID in the Agendable role.
            var existentAgendable = repository.Agendables.Get(agendableDTO.Agendable.EntityID, Roles.Agendable);

            if (existentAgendable == null)
            {
                repository.Agendables.Insert(agendableDTO.Agendable);
            }
            else
            {
                // The stored agendable is used as it is; no incoming field, ExtraInfo included, is
                // applied to it.
                agendableDTO.Agendable = existentAgendable;
            }


            // A Profesional role derived from the agendable is created once.
            if (repository.Profesionales.Get(agendableDTO.Agendable.EntityID, Roles.Profesional) == null)
            {
                repository.Profesionales.InsertAsync(Profesional.NewFromAgendable(agendableDTO.Agendable)).GetAwaiter().GetResult();
            }


            //busco si la sede existe, sino la creo
            EntityRelation empresaValida = null;
            foreach (Sede sede in agendableDTO.Sedes)
            {
                // EntRoleID 0 means a new sede and skips the lookup; a nonzero ID with no stored
                // row also falls through to insertion.
                var sedeExiste = sede.EntRoleID != 0 ? repository.EntityRoles.Get<Sede>(sede.EntRoleID) : null;
                if (sedeExiste != null)
                {
                  
                    sede.EntityID = sedeExiste.EntityID;
                    // The stored EntityID and ConsolidatedXml replace the incoming values.
                    // empresaValida follows the last matched sede, as in the external variant.
                    sede.ConsolidatedXml = sedeExiste.ConsolidatedXml;
                    //verificar que la sede tenga empresa para que no se genere varias empresas 
                    //luego la podriamos tomar del agendable directo 
                    empresaValida = repository.EntityRelations
                        .Get(null, (int)Roles.Empresa, sede.EntityID, (int)Roles.Sede,
                            RelationTypes.InstanciaSede).FirstOrDefault();
                }
                else
                {
                    // An unmatched sede is inserted, getting a fresh GUID when it carries no
                    // EntityID.
                    var add = sede;
                    add.EntityID = add.EntityID ?? Guid.NewGuid().ToString();
                    // The insert joins the open transaction.
                    repository.Sedes.Insert(sede);
                }

            }

            // Only the EntityID of empresa is read from here on.
            Empresa empresa = null;
            // No empresa found: a new one is created and linked to every sede in the DTO.
            if (empresaValida == null)
            {
                //si no existe empresa, la creo y creo la relacion
                empresa = new Empresa { EntityID = Guid.NewGuid().ToString(),Description = agendableDTO.Agendable.FullName }; ;
                repository.Empresas.Insert(empresa);
                foreach (Sede sede in agendableDTO.Sedes)
                {
                    var relation = new EntityRelation()
                    {
                        EntityID = empresa.EntityID,
                        RolID = (int)Roles.Empresa,
                        EntityRelatedID = sede.EntityID,
                        RolRelatedID = (int)Roles.Sede,
                        RelationType = RelationTypes.InstanciaSede
                    };

                    // The relation links the Empresa role to the Sede role.
                    repository.EntityRelations.Insert(relation);
                }
            }
            else
            {
                // Reusing the found empresa needs only its EntityID.
                empresa = new Empresa() { EntityID = empresaValida.EntityID };
            }


            //busco la relacion entre la empresa y el agendable

            var relationSedeAgendable =
                repository.EntityRelations.Get(empresa.EntityID, (int)Roles.Empresa, agendableDTO.Agendable.EntityID, (int)Roles.Agendable,
                    RelationTypes.SedeAgendable).FirstOrDefault();
            // The empresa-to-agendable relation is inserted only when it is missing.
            if (relationSedeAgendable == null)
            {
                relationSedeAgendable = new EntityRelation()
                {
                    EntityID = empresa.EntityID,
                    RolID = (int)Roles.Empresa,
                    EntityRelatedID = agendableDTO.Agendable.EntityID,
                    RolRelatedID = (int)Roles.Agendable,
                    RelationType = RelationTypes.SedeAgendable
                };

                repository.EntityRelations.Insert(relationSedeAgendable);
            }


            /*
                * hay veces que desde el sistema externo puede venir el usuario repetido, pero con distinto entityid pero
                * un mismo alias, en dicho caso no debería generar una nueva relación
                */
            if (agendableDTO.Usuario != null)
            {
                // Here the user is always new, so its EntityID is the agendable's.
                EntityRelation usuarioRelation = repository.EntityRelations
                    .Get(empresa.EntityID, (int)Roles.Empresa, agendableDTO.Usuario.EntityID, (int)Roles.UserON,
                        RelationTypes.UsuarioPermisoEmpresa).FirstOrDefault();
                // The relation is written only once per empresa and user.
                if (usuarioRelation == null)
                {
                    usuarioRelation = new EntityRelation()
                    {
                        EntityID = empresa.EntityID,
                        RolID = (int)Roles.Empresa,
                        EntityRelatedID = agendableDTO.Usuario.EntityID,
                        RolRelatedID = (int)Roles.UserON,
                        RelationType = RelationTypes.UsuarioPermisoEmpresa
                    };

                    repository.EntityRelations.Insert(usuarioRelation);
                }
            }

          

            // The commit is reached only when nothing above threw, including the duplicate-alias
            // check.
            webfeelDBContext.CommitTransaction();
            // This is either the newly inserted agendable or the stored one.
            return agendableDTO.Agendable;
        }


        /// <summary>
        /// Returns the trimmed DadosPessoais/NumDoc from the XMLData of the most recently updated
        /// Act of type 100 in which the EntRoleID participates, or null when there is no such Act,
        /// no XML or no value.
        /// </summary>
        public string GetDNIByEntRoleId(int entRoleID)
        {
            string consolidatedXml = null;

            // Paso 1: Obtener el último Act del tipo 100 vinculado con ese EntRoleID
            using (var command = webfeelDBContext.Connection.CreateCommand())
            {
                // TOP 1 with ORDER BY LastUpdateDT DESC picks the latest Act. The CAST lets
                // GetString read the XML column as text, and NOLOCK reads without waiting on
                // locks.
                command.CommandText = @"
					SELECT TOP 1 CAST(a.XMLData AS nvarchar(max)) AS XMLData
					FROM Act a WITH (NOLOCK)
					JOIN Participation p WITH (NOLOCK) ON p.ActID = a.ActID
					WHERE a.ActTypeID = 100
					  AND p.EntRoleID = @entRoleID
					ORDER BY a.LastUpdateDT DESC
					";

                // Typed parameter; the ID is never concatenated into the SQL.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entRoleID", System.Data.SqlDbType.Int) { Value = entRoleID });


                // Opens the shared connection only when it is not already open, and this method
                // does not close it afterwards.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                {
                    webfeelDBContext.Connection.Open();
                }

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A NULL column is mapped to null instead of letting GetString throw.
                        consolidatedXml = reader.IsDBNull(0) ? null : reader.GetString(0);
                    }
                }
            }

            // Covers both no matching row and blank XML.
            if (string.IsNullOrWhiteSpace(consolidatedXml))
            {
                return null;
            }

            // Paso 2: Parsear el XML y obtener DadosPessoais/NumDoc
            var xmlDoc = XElement.Parse(consolidatedXml);
            // The path is relative to the root element; for example, a root holding
            // DadosPessoais/NumDoc with " 123 " yields "123".
            var dniElement = xmlDoc.XPathSelectElement("DadosPessoais/NumDoc");


            // A missing element or a blank value gives null.
            if (!string.IsNullOrWhiteSpace(dniElement?.Value))
            {
                return dniElement.Value.Trim();
            }

            return null;
        }


        /// <summary>
        /// Same query and flow as GetDNIByEntRoleId, but it reads DadosPessoais/EGESID.
        /// </summary>
        public string GetEgesIDByEntRoleId(int entRoleID)
        {
            string consolidatedXml = null;

            // Paso 1: Obtener el último Act del tipo 100 vinculado con ese EntRoleID
            using (var command = webfeelDBContext.Connection.CreateCommand())
            {
                // The latest Act of type 100 for the EntRoleID, read as text.
                command.CommandText = @"
					SELECT TOP 1 CAST(a.XMLData AS nvarchar(max)) AS XMLData
					FROM Act a WITH (NOLOCK)
					JOIN Participation p WITH (NOLOCK) ON p.ActID = a.ActID
					WHERE a.ActTypeID = 100
					  AND p.EntRoleID = @entRoleID
					ORDER BY a.LastUpdateDT DESC
					";

                // Typed parameter for the EntRoleID.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entRoleID", System.Data.SqlDbType.Int) { Value = entRoleID });


                // Opens the shared connection only when needed.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                {
                    webfeelDBContext.Connection.Open();
                }

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A NULL XMLData becomes null.
                        consolidatedXml = reader.IsDBNull(0) ? null : reader.GetString(0);
                    }
                }
            }

            // No row or blank XML gives null before any parsing.
            if (string.IsNullOrWhiteSpace(consolidatedXml))
            {
                return null;
            }

            // Paso 2: Parsear el XML y obtener DadosPessoais/EGESID
            var xmlDoc = XElement.Parse(consolidatedXml);
            // The path is relative to the root element of the Act XML.
            var egesIdElement = xmlDoc.XPathSelectElement("DadosPessoais/EGESID");


            // A missing element or a blank value gives null; otherwise the value is trimmed.
            if (!string.IsNullOrWhiteSpace(egesIdElement?.Value))
            {
                return egesIdElement.Value.Trim();
            }

            return null;
        }

        /// <summary>
        /// Maps an EntRoleID to its EntityID. ExecuteScalar yields null when no row matches, and a
        /// NULL EntityID becomes an empty string through DBNull's ToString.
        /// </summary>
        public string GetEntityIDByEntRoleID(int entRoleID)
        {
            using (var command = webfeelDBContext.Connection.CreateCommand())
            {
                command.CommandText = @"
				SELECT EntityID
				FROM EntityRole WITH (NOLOCK)
				WHERE EntRoleID = @entRoleID
				";

                // Typed parameter for the EntRoleID.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entRoleID", System.Data.SqlDbType.Int) { Value = entRoleID });

                // Opens the shared connection only when needed.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                {
                    webfeelDBContext.Connection.Open();
                }

                var result = command.ExecuteScalar();
                return result?.ToString();
            }
        }

        /// <summary>
        /// Finds the entity behind the EntRoleID and returns its EntityID only when that same
        /// entity also holds a RoleID 10 row; otherwise it returns null.
        /// </summary>
        public string GetEntityIdPatientByEntRoleId(int entRoleID)
        {
            string entityID = null;

            using (var command = webfeelDBContext.Connection.CreateCommand())
            {
                // The subquery resolves the EntityID, and the outer query requires a RoleID 10
                // role for it.
                command.CommandText = @"
                  SELECT TOP 1 EntityId
                  FROM EntityRole
                  WHERE EntityID = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @entRoleID)
                    AND RoleID = 10";

                // Typed parameter for the EntRoleID.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entRoleID", System.Data.SqlDbType.Int)
                {
                    Value = entRoleID
                });

                // Opens the shared connection only when needed.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                {
                    webfeelDBContext.Connection.Open();
                }

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A NULL column becomes null.
                        entityID = reader.IsDBNull(0) ? null : reader.GetString(0);
                    }
                }
            }

            // No row, or a blank ID, gives null.
            if (string.IsNullOrWhiteSpace(entityID))
            {
                return null;
            }

            

            

            if (!string.IsNullOrWhiteSpace(entityID))
            {
                // The returned ID is trimmed.
                return entityID.Trim();
            }

            return null;
        }


        /// <summary>
        /// Same lookup as GetEntityIdPatientByEntRoleId but for RoleID 403. When nothing is found
        /// it returns the text "No se encontro al medico" instead of null, so callers must test for
        /// that string.
        /// </summary>
        public string GetInfoMedicoByEntRoleId(int entRoleID)
        {
            string entityID = null;

            using (var command = webfeelDBContext.Connection.CreateCommand())
            {
                // The entity behind the EntRoleID must also hold a RoleID 403 role.
                command.CommandText = @"
                  SELECT TOP 1 EntityId
                  FROM EntityRole
                  WHERE EntityID = (SELECT EntityID FROM EntityRole WHERE EntRoleID = @entRoleID)
                    AND RoleID = 403";

                // Typed parameter for the EntRoleID.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entRoleID", System.Data.SqlDbType.Int)
                {
                    Value = entRoleID
                });

                // Opens the shared connection only when needed.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                {
                    webfeelDBContext.Connection.Open();
                }

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        entityID = reader.IsDBNull(0) ? null : reader.GetString(0);
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(entityID))
            {
                // The not-found text that GetInfoCompletaMedicoByEntRoleId checks for.
                return "No se encontro al medico";
            }





            // Returned untrimmed, unlike the patient variant.
            return entityID;
        }

        /// <summary>
        /// Returns the ConsolidatedXml of the entity's role with the given RoleID (UserON by
        /// default), untrimmed, or null when no row matches or the column is NULL.
        /// </summary>
        public string GetConsolidatedXmlByEntityId(string entityID, int roleID = (int)Roles.UserON)
        {
            string consolidatedXml = null;

            using (var command = webfeelDBContext.Connection.CreateCommand())
            {
                command.CommandText = @"
				SELECT TOP 1 ConsolidatedXml
				FROM EntityRole
				WHERE EntityID = @entityID
				  AND RoleID = @roleID";

                // The EntityID is sent as VarChar of length 50.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entityID", System.Data.SqlDbType.VarChar, 50) { Value = entityID });
                // Typed parameter for the RoleID.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@roleID", System.Data.SqlDbType.Int) { Value = roleID });

                // Opens the shared connection only when needed.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                {
                    webfeelDBContext.Connection.Open();
                }

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        consolidatedXml = reader.IsDBNull(0) ? null : reader.GetString(0);
                    }
                }
            }

            return consolidatedXml;
        }

        /// <summary>
        /// Returns the trimmed ConsolidatedXml of the role row with this EntRoleID, but only when
        /// that row's RoleID is 10; otherwise it returns null.
        /// </summary>
        public string GetXmlPacienteByEntRoleId(int entRoleID)
        {
            string consolidatedXml = null;

            using (var command = webfeelDBContext.Connection.CreateCommand())
            {
                command.CommandText = @"
				SELECT TOP 1 ConsolidatedXml
				FROM EntityRole
				WHERE EntRoleID = @entRoleID
				  AND RoleID = 10";

                // Typed parameter for the EntRoleID.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@entRoleID", System.Data.SqlDbType.Int) { Value = entRoleID });

                // Opens the shared connection only when needed.
                if (webfeelDBContext.Connection.State != System.Data.ConnectionState.Open)
                {
                    webfeelDBContext.Connection.Open();
                }

                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        consolidatedXml = reader.IsDBNull(0) ? null : reader.GetString(0);
                    }
                }
            }

            // Blank XML is treated like a missing row.
            if (!string.IsNullOrWhiteSpace(consolidatedXml))
            {
                return consolidatedXml.Trim();
            }

            return null;
        }


        /// <summary>
        /// True when at least one Red_Confianza relation from the médico to the paciente has a
        /// DateTo not yet past. A NULL DateTo fails the comparison and is not counted.
        /// </summary>
        public bool ExisteRedConfianza(string medicoEntityID, string pacienteEntityID)
        {
            var conn = webfeelDBContext.Connection;
            using (var command = conn.CreateCommand())
            {
                command.CommandText = @"
				SELECT COUNT(1)
				FROM EntityRelation
				WHERE EntityID = @EntityID
					AND EntityRelatedID = @EntityRelatedID
					AND RelationType = 'Red_Confianza'
					AND DateTo >= GETDATE()";


                // Guid.Parse throws on a null or non-GUID ID before any query runs.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EntityID", System.Data.SqlDbType.UniqueIdentifier) { Value = Guid.Parse(medicoEntityID) });
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EntityRelatedID", System.Data.SqlDbType.UniqueIdentifier) { Value = Guid.Parse(pacienteEntityID) });

                // Abrir la conexión solo si no está abierta
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    conn.Open();
                }

                // COUNT returns an int, so the direct cast holds; for example, a count of 2 gives
                // true.
                return (int)command.ExecuteScalar() > 0;
            }
        }


        /// <summary>
        /// Builds the médico's full profile: it resolves the EntityID, reads the professional XML
        /// (required) and the UserON contact XML (optional), and maps their root child elements
        /// onto MedicoInfoCompleta.
        /// </summary>
        public ImagesServices.MedicoInfoCompleta GetInfoCompletaMedicoByEntRoleId(int medicoEntRoleID)
        {
            // Paso 1: Obtener EntityID del médico (403)
            var medicoEntityID = GetInfoMedicoByEntRoleId(medicoEntRoleID);
            // Both a blank result and the not-found text from GetInfoMedicoByEntRoleId count as
            // missing.
            if (string.IsNullOrWhiteSpace(medicoEntityID) || medicoEntityID == "No se encontro al medico")
                throw new BusinessException("No se han encontrado matrículas registradas para el médico.");
            

            // Paso 2: Obtener ConsolidatedXml del médico (403) y sus contactos (998)
            var medicoConsolidado = GetConsolidatedXmlByEntityId(medicoEntityID,(int) Roles.Profesional);
            // Contact XML is optional; without it Email is empty.
            var medicoContactos = GetConsolidatedXmlByEntityId(medicoEntityID, (int)Roles.UserON);

            // Without professional XML nothing can be filled in, so this throws.
            if (string.IsNullOrWhiteSpace(medicoConsolidado))
                throw new BusinessException("No se pudo obtener información profesional del médico.");
            

            // Malformed XML throws during parsing.
            var medicoXml = XDocument.Parse(medicoConsolidado);
            var contactoXml = !string.IsNullOrWhiteSpace(medicoContactos) ? XDocument.Parse(medicoContactos) : null;

            // Extraer y parsear matrículas
            var (matriculaNacion, matriculaProvincia) = ParseMatriculas(
                (string)medicoXml.Root.Element("Tipo_Matricula") ?? "",
                (string)medicoXml.Root.Element("Nro_Matricula") ?? ""
            );

            // Missing elements become empty strings, while MN and MP stay null when no matching
            // matrícula type is listed.
            var medicoInfo = new ImagesServices.MedicoInfoCompleta
            {
                EntRoleID = medicoEntRoleID,
                EntityID = medicoEntityID,
                Nombre = (string)medicoXml.Root.Element("Names") ?? "",
                Apellido = (string)medicoXml.Root.Element("SurNames") ?? "",
                DNI = (string)medicoXml.Root.Element("DNI") ?? "",
                MN = matriculaNacion,
                MP = matriculaProvincia,
                CodSisa = (string)medicoXml.Root.Element("CodProfesionalSisa") ?? "",
                CodEges = (string)medicoXml.Root.Element("IdProfesionalEges") ?? "",
                Email = contactoXml == null ? "" : (string)contactoXml.Root.Element("Email") ?? ""
            };

            return medicoInfo;
        }

        /// <summary>
        /// Parsea los arrays de matrículas separados por ";" y retorna los valores para Nacional y Provincial
        /// </summary>
        /// <param name="tipos">Array de tipos de matrícula (ej: "Nacional;Provincial")</param>
        /// <param name="numeros">Array de números de matrícula (ej: "2113;0")</param>
        /// <returns>Tupla con (matriculaNacion, matriculaProvincia)</returns>
        private static (string matriculaNacion, string matriculaProvincia) ParseMatriculas(string tipos, string numeros)
        {
            // Pairs types and numbers by position after trimming. For example, "Nacional;
            // Provincial" with "2113" gives ("2113", null), and empty inputs give (null, null).
            var tiposArray = tipos.Split(';').Select(t => t.Trim()).ToArray();
            var numerosArray = numeros.Split(';').Select(n => n.Trim()).ToArray();

            string matriculaNacion = null;
            string matriculaProvincia = null;

            // Stops at the shorter list, so unpaired entries are ignored.
            for (int i = 0; i < tiposArray.Length && i < numerosArray.Length; i++)
            {
                if (string.Equals(tiposArray[i], "Nacional", StringComparison.OrdinalIgnoreCase))
                {
                    // When a type repeats, the later number wins.
                    matriculaNacion = numerosArray[i];
                }
                else if (string.Equals(tiposArray[i], "Provincial", StringComparison.OrdinalIgnoreCase))
                {
                    matriculaProvincia = numerosArray[i];
                }
            }

            return (matriculaNacion, matriculaProvincia);
        }



        /// <summary>
        /// Returns the latest DateTo among the still-valid Red_Confianza relations from médico to
        /// paciente, or null when there is none.
        /// </summary>
        public DateTime? ObtenerVigenciaRedConfianza(string medicoEntityID, string pacienteEntityID)
        {
            var conn = webfeelDBContext.Connection;
            using (var command = conn.CreateCommand())
            {
                command.CommandText = @"
            SELECT TOP 1 DateTo
            FROM EntityRelation
            WHERE EntityID = @EntityID
                AND EntityRelatedID = @EntityRelatedID
                AND RelationType = 'Red_Confianza'
                AND DateTo >= GETDATE()
            ORDER BY DateTo DESC";


                // Guid.Parse throws on a null or non-GUID ID before any query runs.
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EntityID", System.Data.SqlDbType.UniqueIdentifier) { Value = Guid.Parse(medicoEntityID) });
                command.Parameters.Add(new System.Data.SqlClient.SqlParameter("@EntityRelatedID", System.Data.SqlDbType.UniqueIdentifier) { Value = Guid.Parse(pacienteEntityID) });

                // Opens the shared connection only when needed.
                if (conn.State != System.Data.ConnectionState.Open)
                {
                    conn.Open();
                }

                var result = command.ExecuteScalar();
                // No row gives null, and a NULL DateTo is also mapped to null.
                return (result != null && result != DBNull.Value) ? (DateTime?)Convert.ToDateTime(result) : null;
            }
        }



        /// <summary>Limita la consulta de autorizaciones a lo que el usuario (EntityID) puede ver: sus pedidos y los de los prestadores que facturan por él, por sus empresas o por las sedes de ellas.</summary>
        public System.Threading.Tasks.Task<Zenmevo.NoPos.Models.Operation.QueryCriteria> AdjustQueryCriteriaByUser(Zenmevo.NoPos.Models.Operation.QueryCriteria criteria)
        {
            // Overwrites any existing ProviderIDs with the EntRoleIDs of the prestadores returned
            // for criteria.UserID; an empty result leaves an empty list.
            criteria.ProviderIDs = new WebfeelRepository(webfeelDBContext).Prestadores.GetByUsuario(criteria.UserID).Select(p => p.EntRoleID).ToList();
            // The work is synchronous and is wrapped in an already completed task.
            return System.Threading.Tasks.Task.FromResult(criteria);
        }
    }


}
