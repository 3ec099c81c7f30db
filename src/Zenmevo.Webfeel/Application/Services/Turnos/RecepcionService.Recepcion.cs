using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    public partial class RecepcionService
    {
        /// <summary>Recepcion: el paciente hace la cola de la recepción. Consultorio: su cita queda confirmada y espera al médico.</summary>
        public enum CheckInType { Recepcion, Consultorio }

        /// <summary>
        /// A new instance on each access, on the context's connection and current transaction, so
        /// queue writes join any open transaction.
        /// </summary>
        private RecepcionColaIO Cola => new RecepcionColaIO(dbContext.Connection, dbContext.Transaction);
        private RecepcionRepository Recepciones => new RecepcionRepository(dbContext);
        private CitasRepository Citas => new CitasRepository(dbContext);

        #region Cola

        /// <summary>Los números de la sede (y recepción) en esos estados generados entre desde y hasta (predeterminado: hoy), con sus citas.</summary>
        public List<RecepcionColaItem> GetColas(int idSede, IEnumerable<string> estados, int? idRecepcion, DateTime? desde, DateTime? hasta) =>
            ConCitas(Cola.Search(idSede, estados, idRecepcion, desde ?? DateTime.Today, hasta ?? DateTime.Today.AddDays(1)));

        /// <summary>
        /// Today's numbers only, from midnight to midnight.
        /// </summary>
        public IEnumerable<RecepcionColaItem> GetColaPacienteHoy(int idPaciente) =>
            ConCitas(Cola.GetByPaciente(idPaciente, DateTime.Today, DateTime.Today.AddDays(1)));

        /// <summary>El último número de la cita, o null.</summary>
        public RecepcionColaItem GetColaItemByCita(int idCita, bool useCollate) =>
            ConCitas(Cola.GetByCita(idCita, true).Take(1).ToList()).FirstOrDefault();

        /// <summary>Los estados por los que pasaron los números de la cita, en orden.</summary>
        public IEnumerable<RecepcionColaItem> GetColaItemByCitaHistorico(int idCita, bool useCollate) => Cola.GetHistoricoByCita(idCita);

        private List<RecepcionColaItem> ConCitas(List<RecepcionColaItem> items)
        {
            var citas = Citas;
            // One query per item that has a cita.
            foreach (var item in items.Where(i => i.IdCita != null)) item.Cita = citas.Get(item.IdCita.Value, TraerDatos.SOLO_TURNO, false);
            return items;
        }

        private void Nuevo(RecepcionColaItem item, string nroDoc)
        {
            // The document type comes from TipoDoc in ExtraInfo. A null ExtraInfo is read as an
            // empty object, and text that is not JSON throws.
            if (item.IdPaciente == null && !string.IsNullOrWhiteSpace(nroDoc)) item.IdPaciente = BuscarPaciente(nroDoc, (string)JObject.Parse(item.ExtraInfo ?? "{}")["TipoDoc"])?.EntRoleID;
            // An unset date (default) becomes now. The state date always starts equal to the
            // generation date.
            item.FechaGenerado = item.FechaGenerado == default ? DateTime.Now : item.FechaGenerado;
            item.FechaEstado = item.FechaGenerado;
            // New numbers default to EnCola.
            item.Estado = item.Estado ?? RecepcionColaEstado.EnCola;
            Cola.Insert(item);
        }

        /// <summary>El paciente con ese documento; si no está y hay sistemas externos, se lo trae de ellos (null si tampoco está allí).</summary>
        private Paciente BuscarPaciente(string nroDoc, string tipoDoc)
        {
            var paciente = new PatientRepository(dbContext).Search(nroDoc, tipoDoc, pageSize: 1).FirstOrDefault();
            // External systems are tried only when the patient is not found locally.
            if (paciente != null || !AppConfig.Instance.HayExternalIO) return paciente;
            // Only BusinessException means "not found there"; any other exception propagates.
            try { return externalServices.ImportOne(new GenericIdentifier { Type = tipoDoc ?? "DNI", Value = nroDoc }, null); }
            catch (BusinessException) { return null; }
        }

        private RecepcionColaItem Item(int idColaItem) => Cola.Get(idColaItem) ?? throw new BusinessException("El número no está en la cola.");

        /// <summary>Pasa el número al estado, si está en alguno de los estados desde los que se puede.</summary>
        private RecepcionColaItem Cambiar(RecepcionColaItem item, string estado, int? idPuesto, string usuario, params string[] desde)
        {
            // desde lists the only states this transition may leave from. Any other state throws,
            // naming the number and its state.
            if (!desde.Contains(item.Estado)) throw new BusinessException($"El número {item.Letra}{item.Numero} está {item.Estado}: no puede pasar a {estado}.");
            item.Estado = estado;
            // IdPuesto is always replaced, even with null. DevolverALaCola relies on this to clear
            // it.
            item.IdPuesto = idPuesto;
            item.FechaEstado = DateTime.Now;
            // A null user keeps the previous one.
            item.Usuario = usuario ?? item.Usuario;
            Cola.UpdateEstado(item);
            return item;
        }

        /// <summary>
        /// The puesto or consultorio must belong to the number's sede.
        /// </summary>
        private int Espacio(RecepcionColaItem item, int id, string tipo) =>
            Recepciones.GetEspacio(item.IdSede, id, tipo)?.ID ?? throw new BusinessException($"El {tipo.ToLowerInvariant()} no es de la sede.");

        /// <summary>Un puesto de recepción llama al número que espera en la cola.</summary>
        public void Llamar(int idColaItem, int idPuesto, string usuario)
        {
            var item = Item(idColaItem);
            // Only a waiting number can be called.
            Cambiar(item, RecepcionColaEstado.Llamado, Espacio(item, idPuesto, "Puesto"), usuario, RecepcionColaEstado.EnCola);
        }

        /// <summary>El puesto atiende al número que llamó (o al que espera).</summary>
        public RecepcionColaItem Atender(int idColaItem, int? idPuesto, bool useCollate)
        {
            var item = Item(idColaItem);
            // Without a puesto, the one that called the number is kept.
            return Cambiar(item, RecepcionColaEstado.EnAtencion, idPuesto ?? item.IdPuesto, null, RecepcionColaEstado.EnCola, RecepcionColaEstado.Llamado);
        }

        /// <summary>Termina la recepción del número (queda esperando al médico), en el puesto que diga el número.</summary>
        public void Atendido(RecepcionColaItem item) =>
            Cambiar(Item(item.Id), RecepcionColaEstado.AtendidoOK, item.IdPuesto, null, RecepcionColaEstado.EnCola, RecepcionColaEstado.Llamado, RecepcionColaEstado.EnAtencion);

        /// <summary>El número llamado vuelve a la cola que esperaba, en su lugar (por hora de generado): la de la recepción, o la del médico.</summary>
        public RecepcionColaItem DevolverALaCola(int idColaItem, bool useCollate)
        {
            var item = Item(idColaItem);
            // A number the doctor called goes back to the doctor's queue (AtendidoOK). Any other
            // returns to the reception queue. FechaGenerado is untouched, so it keeps its place.
            return item.Estado == RecepcionColaEstado.LlamadoPorMedico
                ? Cambiar(item, RecepcionColaEstado.AtendidoOK, null, null, RecepcionColaEstado.LlamadoPorMedico)
                : Cambiar(item, RecepcionColaEstado.EnCola, null, null, RecepcionColaEstado.Llamado, RecepcionColaEstado.EnAtencion);
        }

        /// <summary>El médico llama al número desde su consultorio; se ve en el llamador.</summary>
        public RecepcionColaItem LlamarPorMedico(int idColaItem, int idConsultorio, string usuario)
        {
            var item = Item(idColaItem);
            // Calling again from LlamadoPorMedico is allowed. The consultorio is stored in
            // IdPuesto.
            return Cambiar(item, RecepcionColaEstado.LlamadoPorMedico, Espacio(item, idConsultorio, "Consultorio"), usuario,
                RecepcionColaEstado.EnCola, RecepcionColaEstado.AtendidoOK, RecepcionColaEstado.LlamadoPorMedico);
        }

        /// <summary>El médico recibe al número que llamó; su cita queda atendida.</summary>
        public RecepcionColaItem AtenderPorMedico(int idColaItem)
        {
            var item = Item(idColaItem);
            // The puesto of the call is kept.
            Cambiar(item, RecepcionColaEstado.AtendidoPorMedico, item.IdPuesto, null, RecepcionColaEstado.LlamadoPorMedico);
            // The cita is marked attended under the user who last changed the number.
            if (item.IdCita != null) new CitasService(dbContext).CambiarEstado(item.IdCita.Value, CitaEstados.Atendido, null, item.Usuario);
            return item;
        }

        #endregion

        #region Citas

        private int CitaDe(RecepcionColaItem item) => item.IdCita ?? throw new BusinessException("El número no tiene cita.");

        /// <summary>La recepción confirma la cita del número: el paciente llegó y espera al médico.</summary>
        public void CitaConfirmada(int idColaItem, string usuario, bool useCollate) =>
            new CitasService(dbContext).CambiarEstado(CitaDe(Item(idColaItem)), CitaEstados.ConfirmadoEnEspera, null, usuario);

        /// <summary>La recepción cancela la cita del número por un motivo de cita (y un comentario); el número sale de la cola.</summary>
        public void CitaCancelada(int idColaItem, string usuario, string idMotivo, string comentario)
        {
            var item = Item(idColaItem);
            int idCita = CitaDe(item);
            // The cita and the queue number change together or not at all.
            dbContext.BeginTransaction();
            try
            {
                var cancelada = new CitasService(dbContext).CancelarCita(idCita, usuario, idMotivo, comentario);
                // CancelarCita reports failure in its result, not by throwing. Throwing here rolls
                // back the transaction.
                if (!cancelada.success) throw new BusinessException(cancelada.mensaje);
                // The number can be cancelled in any state before the doctor calls it.
                Cambiar(item, RecepcionColaEstado.Cancelado, item.IdPuesto, usuario, RecepcionColaEstado.EnCola, RecepcionColaEstado.Llamado, RecepcionColaEstado.EnAtencion, RecepcionColaEstado.AtendidoOK);
                dbContext.CommitTransaction();
            }
            catch { dbContext.RollbackTransaction(); throw; }
        }

        /// <summary>
        /// Check-in del paciente en su cita de hoy (o en la de su sesión, que se crea). Da su número (letra T) en la cola de la sede;
        /// si ya lo tenía hoy, lo devuelve.
        /// entityId (el sistema de autorizaciones) no cambia el check-in.
        /// </summary>
        public RecepcionColaItem DoCheckInConsultorios(int idCita, bool traeEstudios, string usuario, CheckInType checkInType, int? IdSesion = null, string entityId = null, bool useCollate = false)
        {
            // idCita 0 with a session uses, or creates, that session's cita for today.
            var cita = idCita == 0 && IdSesion != null ? CrearCita(IdSesion, DateTime.Today) : Citas.Get(idCita, TraerDatos.SOLO_TURNO, false);
            if (Cita.EstadosLiberados.Contains(cita.Estado)) throw new BusinessException("La cita fue cancelada.");
            // Only today's number is reused; one from an earlier day gets a new number.
            var item = Cola.GetByCita(cita.ID, true).FirstOrDefault(i => i.FechaGenerado.Date == DateTime.Today);
            if (item == null)
            {
                item = new RecepcionColaItem
                {
                    IdSede = cita.Agenda.Sede.EntRoleID, IdPaciente = cita.PacienteID, IdCita = cita.ID, Letra = "T", Servicio = "CheckIn", Usuario = usuario,
                    Estado = checkInType == CheckInType.Consultorio ? RecepcionColaEstado.AtendidoOK : RecepcionColaEstado.EnCola,
                    ExtraInfo = JsonConvert.SerializeObject(new { TraeEstudios = traeEstudios, CheckInType = checkInType.ToString() })
                };
                dbContext.BeginTransaction();
                try
                {
                    // The cita state and the new number are written in one transaction.
                    if (checkInType == CheckInType.Consultorio) new CitasService(dbContext).CambiarEstado(cita.ID, CitaEstados.ConfirmadoEnEspera, null, usuario);
                    // No document is passed, so the patient comes only from the cita.
                    Nuevo(item, null);
                    dbContext.CommitTransaction();
                }
                catch { dbContext.RollbackTransaction(); throw; }
            }
            // Reloaded so the returned cita shows any state change.
            item.Cita = Citas.Get(cita.ID, TraerDatos.SOLO_TURNO, false);
            return item;
        }

        /// <summary>La cita de la sesión en la fecha (hoy, si no se da): la que ya tiene, o una nueva si la sesión tiene turno ese día.</summary>
        public Cita CrearCita(int? IdSesion, DateTime? fecha)
        {
            var sesion = new SesionesRepository(dbContext).Get(IdSesion ?? 0) ?? throw new BusinessException("La sesión no existe.");
            var dia = (fecha ?? DateTime.Today).Date;
            // DayOfWeek counts Sunday as 0, so DiaSemana runs 1 to 7. For example, Monday gives 2.
            if (sesion.DiaSemana != (int)dia.DayOfWeek + 1 || !sesion.CorrespondePeriodicidad(dia, 'M'))
                throw new BusinessException($"La sesión no tiene turno el {dia:dd/MM/yyyy}.");
            // The day runs from 00:00:00 to 23:59:59.
            var cita = Citas.GetCitasFiltered(new CriterioBuscaCitasDTO { idPaciente = sesion.PacienteID, desde = dia, hasta = dia.AddDays(1).AddSeconds(-1) })
                .FirstOrDefault(c => c.IdSesion == sesion.IdSesion);
            // An existing cita of the session is reused, so repeated check-ins do not duplicate
            // it.
            if (cita != null) return cita;
            cita = sesion.GetCita(dia, AppConfig.Instance.AppName);
            Citas.Insert(cita);
            // Reloaded so the cita comes back with its agenda and sede.
            return Citas.Get(cita.ID, TraerDatos.SOLO_TURNO, false);
        }

        #endregion

        #region Adjuntos

        /// <summary>Guarda los archivos que el profesional deja en la cita del paciente.</summary>
        public Task GuardarAdjuntos(int citaID, string tipoMatricula, string nroMatricula, int paciente, string usuario, List<Files> files)
        {
            // Ownership is checked even when no files are sent.
            if (Citas.Get(citaID, TraerDatos.SOLO_TURNO, false).PacienteID != paciente) throw new BusinessException("La cita no es del paciente.");
            if (files?.Count > 0) Recepciones.InsertAdjuntos(citaID, paciente, tipoMatricula, nroMatricula, usuario, files);
            return Task.CompletedTask;
        }

        public Task<IEnumerable<Files>> GetAdjuntosCita(int idCita, bool useCollate) => Task.FromResult<IEnumerable<Files>>(Recepciones.GetAdjuntos(idCita));

        public Task EliminarAdjuntosCita(int idCita)
        {
            Recepciones.DeleteAdjuntos(idCita);
            return Task.CompletedTask;
        }

        #endregion
    }
}
