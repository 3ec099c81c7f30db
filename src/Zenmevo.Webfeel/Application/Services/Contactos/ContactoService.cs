/*
 * Records patient contacts and their responses, storing each contact as an act whose XMLData is
 * read and written through the configured XPath paths. CreateAsync validates the request against
 * the catalogs in ContactoSettings, builds the XML, then numbers, inserts and links the act to the
 * patient and the registering user in one InTransaction call. RespondAsync first saves a copy of
 * the current XML as a separate act linked by HistoricalRelationTypeID, then updates the contact
 * in place. Get reads a contact back through ToDetalle and attaches those copies, oldest first, as
 * its history. Catalog lookups go through Opcion, Requerido and Opcional, which raise
 * ContactoValidationException with a code built from the field name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Contactos;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Services.Contactos
{
    /// <summary>Un dato del contacto que falta o que no está en el catálogo; Code lo nombra para el cliente.</summary>
    public class ContactoValidationException : Exception
    {
        /// <summary>
        /// Code is kept apart from the message so the client can branch on it, for example
        /// "MotivoRequerido" or "EstadoInvalido".
        /// </summary>
        public ContactoValidationException(string code, string message) : base(message) { Code = code; }

        public string Code { get; }
    }

    /// <summary>
    /// Registro de contactos con los pacientes. Cada contacto es un acto (ActTypeID) con sus datos en el XMLData, en el que
    /// participan el paciente y el usuario que lo registró, numerado con un contador. Antes de cada respuesta, el estado
    /// anterior se guarda como otro acto, relacionado con el contacto por HistoricalRelationTypeID.
    /// </summary>
    public class ContactoService : RepositoryBase
    {
        /// <summary>
        /// Supplies the catalogs, the XML paths and every act, participation, relation and counter
        /// id used in the queries.
        /// </summary>
        private readonly ContactoSettings settings;

        public ContactoService(DBContext dbContext, ContactoSettings settings) : base(dbContext)
        {
            this.settings = settings;
        }

        private ContactoXmlPaths Paths => settings.XmlPaths;

        /// <summary>
        /// Row shape for SelectActs: the raw XML text plus the name of the user who registered the
        /// contact.
        /// </summary>
        private class ActRow
        {
            public string ActID { get; set; }
            public string XMLData { get; set; }
            public DateTime CreationDT { get; set; }
            public string Names { get; set; }
            public string SurNames { get; set; }
        }

        /// <summary>
        /// The LEFT JOINs keep a contact even when it has no user participation; Names and SurNames
        /// are then null.
        /// </summary>
        private const string SelectActs = @"SELECT a.ActID, CAST(a.XMLData AS nvarchar(max)) AS XMLData, a.CreationDT, pe.Names, pe.SurNames
 FROM Act a LEFT JOIN Participation u ON u.ActID = a.ActID AND u.ParticipationType = @userType
 LEFT JOIN EntityRole ur ON ur.EntRoleID = u.EntRoleID LEFT JOIN Person pe ON pe.EntityID = ur.EntityID
 WHERE a.ActTypeID = @actType ";

        /// <summary>
        /// The patient may participate with any type in PatientReadParticipationTypes, not only the
        /// type written by CreateAsync.
        /// </summary>
        private const string DelPaciente = "AND a.ActID IN (SELECT p.ActID FROM Participation p WHERE p.EntRoleID = @patient AND p.ParticipationType IN @readTypes) ";

        /// <summary>
        /// Returns the settings object itself, so callers see the same catalogs used for
        /// validation.
        /// </summary>
        public ContactoSettings GetCatalogs() => settings;

        public List<ContactoDetalle> GetByPatient(int patientEntRoleID)
        {
            RequirePatient(patientEntRoleID);
            // Historical copies share ActTypeID but have no participations, so the patient filter
            // keeps them out of this list.
            return Rows(DelPaciente + "ORDER BY a.CreationDT DESC", null, patientEntRoleID).Select(ToDetalle).ToList();
        }

        /// <summary>El contacto del paciente con su historial, o null.</summary>
        public ContactoDetalle Get(string actID, int patientEntRoleID)
        {
            if (string.IsNullOrWhiteSpace(actID)) throw new ArgumentException("Falta el contacto.");
            // The patient filter makes this null when the act exists but belongs to another
            // patient, and the history query is then skipped.
            var contacto = Rows("AND a.ActID = @actID " + DelPaciente, actID, patientEntRoleID).Select(ToDetalle).FirstOrDefault();
            if (contacto != null)
                contacto.Historial = Rows("AND a.ActID IN (SELECT r.RelatedActID FROM ActRelation r WHERE r.ActID = @actID AND r.RelationTypeID = @relationType) ORDER BY a.CreationDT", actID)
                    .Select(ToDetalle).ToList();
            return contacto;
        }

        /// <summary>
        /// Registra un contacto: el responsable es el usuario que lo registra o el de la regla del motivo, si los hay, y si no
        /// el rol pedido; los motivos de InitialCompletedMotiveIDs quedan realizados, los demás pendientes hasta su vencimiento.
        /// </summary>
        public async Task<ContactoDetalle> CreateAsync(NuevoContacto request, string userAlias)
        {
            if (request == null) throw new ArgumentException("Faltan los datos del contacto.");
            // Checked here so the client gets a coded error; RequirePatient would throw a plain
            // ArgumentException for the same case.
            if (request.PatientEntRoleID <= 0) throw new ContactoValidationException("PacienteRequerido", "Falta el paciente.");
            RequirePatient(request.PatientEntRoleID);
            var motivo = Requerido(settings.Motivos, request.MotivoID, "Motivo", "el motivo");
            var contactadoPor = Requerido(settings.ContactadoPor, request.ContactadoPorID, "ContactadoPor", "el origen del contacto");
            var detalle = request.Detalle?.Trim();
            if (string.IsNullOrEmpty(detalle)) throw new ContactoValidationException("DetalleRequerido", "Falta el detalle del contacto.");
            var local = Opcional(settings.LocalesRespuesta, request.LocalRespuestaID, "LocalRespuesta", "el lugar de respuesta");
            // Motive IDs in the catalog must be integer text, or int.Parse throws FormatException.
            int motiveID = int.Parse(motivo.ID);
            // A null list counts as not containing the motive.
            bool realizado = settings.InitialCompletedMotiveIDs?.Contains(motiveID) == true;
            bool delUsuario = settings.AutomaticUserMotiveIDs?.Contains(motiveID) == true;
            // The first rule listing the motive wins. Its RoleIDs value is looked up as a single
            // catalog ID, and an unknown one leaves rol null instead of throwing.
            var regla = settings.ReglasResponsable?.FirstOrDefault(r => r.MotiveIDs?.Contains(motiveID) == true);
            // The requested role is required only when no rule applies and the motive is neither
            // completed on creation nor assigned to the registering user.
            var rol = regla != null ? Opcion(settings.RolesResponsables, regla.RoleIDs)
                : delUsuario || realizado ? null : Requerido(settings.RolesResponsables, request.ResponsableRolID, "ResponsableRol", "el rol responsable");
            var usuario = Usuario(userAlias);
            // Completed-on-creation motives start completed; all others start pending.
            var estado = Opcion(settings.Estados, (realizado ? settings.CompletedStatusID : settings.PendingStatusID).ToString());
            var now = DateTime.Now;

            // Starts the contact XML at the configured root; each later Set writes into this
            // document.
            var xml = EntityRole.SetXmlValue(null, Paths.Root, "");
            Set(xml, Paths.ContactadoPor, contactadoPor.ID);
            Set(xml, Paths.Motivo, motivo.ID);
            Set(xml, Paths.Detalle, detalle);
            Set(xml, Paths.PostOperatorio, request.PostOperatorio ? "true" : "false");
            // Set skips null values, so optional fields that are missing leave no element in the
            // XML.
            Set(xml, Paths.LocalRespuesta, local?.ID);
            Set(xml, Paths.ResponsableRol, rol?.ID);
            Set(xml, Paths.ResponsableRolDescripcion, regla?.Description ?? rol?.Descripcion);
            if (delUsuario)
            {
                Set(xml, Paths.ResponsableUsuario, usuario.EntRoleID);
                Set(xml, Paths.ResponsableUsuarioDescripcion, usuario.FullName);
            }
            Set(xml, Paths.Estado, estado.ID);
            Set(xml, Paths.EstadoDescripcion, estado.Descripcion);
            if (realizado)
            {
                // A contact completed on creation gets its response date and responder now and no
                // due date.
                Set(xml, Paths.FechaRespuesta, now);
                Set(xml, Paths.ResponsableRespuesta, usuario.FullName);
            }
            else if (motivo.DiasVencimiento.HasValue)
                Set(xml, Paths.Vencimiento, now.Date.AddDays(motivo.DiasVencimiento.Value));
            // Without a summary, the first 100 characters of the trimmed detail are used. A
            // 250-character detail keeps characters 0 to 99.
            Set(xml, Paths.Resumen, string.IsNullOrWhiteSpace(request.Resumen) ? (detalle.Length > 100 ? detalle.Substring(0, 100) : detalle) : request.Resumen.Trim());
            Set(xml, Paths.TareaPara, Texto(request.TareaPara));
            Set(xml, Paths.DocumentoDescripcion, Texto(request.DocumentoDescripcion));

            string actID = null;
            InTransaction(() =>
            {
                // The number is taken inside the same transaction as the act insert and both
                // participations.
                Set(xml, Paths.NumeroSolicitud, SiguienteNumero());
                actID = InsertAct(xml, now);
                Execute("INSERT INTO Participation (ActID, EntRoleID, ParticipationType) VALUES (@actID, @patient, @patientType), (@actID, @user, @userType)",
                    new { actID, patient = request.PatientEntRoleID, patientType = settings.PatientParticipationType, user = usuario.EntRoleID, userType = settings.UserParticipationType });
            });
            // Reads the contact back so the result carries catalog descriptions and the author's
            // name the same way as Get.
            return Get(actID, request.PatientEntRoleID);
        }

        /// <summary>Responde un contacto que no está realizado; null si el paciente no tiene ese contacto.</summary>
        public async Task<ContactoDetalle> RespondAsync(ResponderContacto request, string userAlias)
        {
            if (request == null) throw new ArgumentException("Faltan los datos de la respuesta.");
            if (string.IsNullOrWhiteSpace(request.ActID)) throw new ContactoValidationException("ContactoRequerido", "Falta el contacto.");
            if (string.IsNullOrWhiteSpace(request.ObservacionRespuesta))
                throw new ContactoValidationException("ObservacionRespuestaRequerida", "Falta la observación de la respuesta.");
            // A blank state defaults to completed. An unknown ID throws EstadoInvalido through
            // Opcional.
            var estado = Opcional(settings.Estados, string.IsNullOrWhiteSpace(request.EstadoID) ? settings.CompletedStatusID.ToString() : request.EstadoID, "Estado", "el estado");
            if (estado.ID == settings.PendingStatusID.ToString()) throw new ContactoValidationException("EstadoInvalido", "Una respuesta no puede dejar el contacto pendiente.");
            var local = Opcional(settings.LocalesRespuesta, request.LocalRespuestaID, "LocalRespuesta", "el lugar de respuesta");
            var row = Rows("AND a.ActID = @actID " + DelPaciente, request.ActID, request.PatientEntRoleID).FirstOrDefault();
            if (row == null) return null;
            var xml = XDocument.Parse(row.XMLData);
            // Only the completed state blocks a response. Any other non-pending state can be
            // answered again, and each answer adds another history copy.
            if (xml.XPathSelectElement(Paths.Estado)?.Value == settings.CompletedStatusID.ToString())
                throw new ContactoValidationException("ContactoCerrado", "El contacto ya fue realizado.");
            var usuario = Usuario(userAlias);
            var now = DateTime.Now;

            InTransaction(() =>
            {
                // The copy is inserted before the Set calls below change xml, so it holds the
                // state as it was before this response.
                var historico = InsertAct(xml, now);
                // The contact is ActID and the copy is RelatedActID, which is the direction Get
                // follows to build the history.
                Execute("INSERT INTO ActRelation (ActID, RelatedActID, RelationTypeID) VALUES (@actID, @historico, @relationType)",
                    new { actID = row.ActID, historico, relationType = settings.HistoricalRelationTypeID });
                Set(xml, Paths.Estado, estado.ID);
                Set(xml, Paths.EstadoDescripcion, estado.Descripcion);
                Set(xml, Paths.FechaRespuesta, now);
                Set(xml, Paths.ResponsableRespuesta, usuario.FullName);
                Set(xml, Paths.ObservacionRespuesta, request.ObservacionRespuesta.Trim());
                Set(xml, Paths.LocalRespuesta, local?.ID);
                // The contact keeps its ActID and creation date; only XMLData and LastUpdateDT
                // change.
                Execute("UPDATE Act SET XMLData = @xml, LastUpdateDT = @now WHERE ActID = @actID",
                    new { actID = row.ActID, now, xml = xml.ToString(SaveOptions.DisableFormatting) });
            });
            return Get(row.ActID, request.PatientEntRoleID);
        }

        /// <summary>
        /// Every query gets all parameters. Unused ones stay null or 0, so patient is 0 when no
        /// patient filter is appended.
        /// </summary>
        private List<ActRow> Rows(string where, string actID, int patient = 0) =>
            Query<ActRow>(SelectActs + where, new
            {
                actType = settings.ActTypeID, userType = settings.UserParticipationType, readTypes = settings.PatientReadParticipationTypes,
                relationType = settings.HistoricalRelationTypeID, actID, patient
            });

        private ContactoDetalle ToDetalle(ActRow row)
        {
            var xml = XDocument.Parse(row.XMLData);
            string V(string xpath) => xml.XPathSelectElement(xpath)?.Value;
            // Dates are written by Set in the "s" format, for example 2000-01-31T14:05:00, which
            // this invariant parse reads back.
            DateTime? Fecha(string xpath) => string.IsNullOrEmpty(V(xpath)) ? (DateTime?)null : DateTime.Parse(V(xpath), CultureInfo.InvariantCulture);
            var creadoPor = string.Join(" ", new[] { row.Names, row.SurNames }.Where(s => !string.IsNullOrWhiteSpace(s)));
            var vencimiento = Fecha(Paths.Vencimiento);
            return new ContactoDetalle
            {
                ActID = row.ActID,
                Fecha = row.CreationDT,
                CreadoPor = creadoPor == "" ? null : creadoPor,
                NumeroSolicitud = V(Paths.NumeroSolicitud),
                ContactadoPorID = V(Paths.ContactadoPor),
                ContactadoPor = Opcion(settings.ContactadoPor, V(Paths.ContactadoPor))?.Descripcion,
                MotivoID = V(Paths.Motivo),
                Motivo = Opcion(settings.Motivos, V(Paths.Motivo))?.Descripcion,
                Detalle = V(Paths.Detalle),
                PostOperatorio = V(Paths.PostOperatorio) == "true",
                LocalRespuestaID = V(Paths.LocalRespuesta),
                LocalRespuesta = Opcion(settings.LocalesRespuesta, V(Paths.LocalRespuesta))?.Descripcion,
                ResponsableRolID = V(Paths.ResponsableRol),
                ResponsableRol = V(Paths.ResponsableRolDescripcion),
                ResponsableUsuarioID = V(Paths.ResponsableUsuario),
                ResponsableUsuario = V(Paths.ResponsableUsuarioDescripcion),
                EstadoID = V(Paths.Estado),
                Estado = V(Paths.EstadoDescripcion),
                FechaRespuesta = Fecha(Paths.FechaRespuesta),
                ResponsableRespuesta = V(Paths.ResponsableRespuesta),
                ObservacionRespuesta = V(Paths.ObservacionRespuesta),
                Resumen = V(Paths.Resumen),
                Vencimiento = vencimiento,
                Vencido = vencimiento < DateTime.Now && V(Paths.Estado) != settings.CompletedStatusID.ToString(),
                TareaPara = V(Paths.TareaPara),
                DocumentoDescripcion = V(Paths.DocumentoDescripcion)
            };
        }

        private void RequirePatient(int patientEntRoleID)
        {
            if (patientEntRoleID <= 0) throw new ArgumentException("Falta el paciente.");
            // The role must be Paciente; an EntRoleID that exists with another role still counts
            // as missing.
            if (ExecuteScalar<int>("SELECT COUNT(1) FROM EntityRole WHERE EntRoleID = @patientEntRoleID AND RoleID = @role", new { patientEntRoleID, role = (int)Roles.Paciente }) == 0)
                throw new ContactoValidationException("PacienteInexistente", "El paciente no existe.");
        }

        /// <summary>
        /// An unknown alias is an InvalidOperationException, not a validation error.
        /// </summary>
        private Usuario Usuario(string alias) =>
            new UsuarioService(dbContext).GetUserByAlias(alias) ?? throw new InvalidOperationException("El usuario " + alias + " no existe.");

        private int SiguienteNumero()
        {
            // Increments and reads the counter in one statement. If the counter row holds 41, this
            // returns 42.
            int numero = Query<int>("UPDATE Counter SET Value = Value + 1 OUTPUT INSERTED.Value WHERE CounterID = @id", new { id = settings.CounterID }).FirstOrDefault();
            // No row was updated, so FirstOrDefault gave 0. The row is created with value 1 and 1
            // is returned.
            if (numero == 0) Execute("INSERT INTO Counter (CounterID, Value) VALUES (@id, @numero)", new { id = settings.CounterID, numero = numero = 1 });
            return numero;
        }

        private string InsertAct(XDocument xml, DateTime now)
        {
            // Used both for new contacts and for history copies, so both get ActMood 10 and the
            // same timestamp in all three date columns.
            var actID = Guid.NewGuid().ToString();
            Execute("INSERT INTO Act (ActID, ActTypeID, ActMood, ActDateFrom, CreationDT, LastUpdateDT, XMLData) VALUES (@actID, @actType, 10, @now, @now, @now, @xml)",
                new { actID, actType = settings.ActTypeID, now, xml = xml.ToString(SaveOptions.DisableFormatting) });
            return actID;
        }

        private static void Set(XDocument xml, string xpath, object value)
        {
            // Null values are ignored, so Set never clears an existing element. Dates are written
            // in the sortable "s" format and other values as invariant-culture text.
            if (value != null) EntityRole.SetXmlValue(xml, xpath, value is DateTime date ? date.ToString("s") : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static string Texto(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

        /// <summary>
        /// The ID is compared after trimming. A null catalog or a missing ID gives null.
        /// </summary>
        private static T Opcion<T>(IEnumerable<T> catalogo, string id) where T : ContactoOpcion =>
            catalogo?.FirstOrDefault(o => o.ID == id?.Trim());

        private static T Requerido<T>(IEnumerable<T> catalogo, string id, string code, string nombre) where T : ContactoOpcion
        {
            // Blank IDs fail with code plus "Requerido"; other IDs go on to the catalog check.
            if (string.IsNullOrWhiteSpace(id)) throw new ContactoValidationException(code + "Requerido", "Falta " + nombre + ".");
            return Opcional(catalogo, id, code, nombre);
        }

        private static T Opcional<T>(IEnumerable<T> catalogo, string id, string code, string nombre) where T : ContactoOpcion
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            // For example, code "Motivo" with id " 7 " that is not in the catalog gives
            // "MotivoInvalido" and the message "No existe el motivo '7'."
            return Opcion(catalogo, id) ?? throw new ContactoValidationException(code + "Invalido", "No existe " + nombre + " '" + id.Trim() + "'.");
        }
    }
}
