/*
 * Serves the reception desk's HTTP endpoints: it lists and moves reception queue items, lists
 * today's appointments, confirms or cancels appointments, handles their attachments and updates an
 * appointment's service line. The constructor builds the patient external services from
 * AppConfig's factory and hands them, with the controller's dbContext, to RecepcionService.
 * RecepcionRepository shares that same context. Most actions delegate to the service with the
 * logged-in user alias or the UseCollate setting from Startup.webApiSettings, and return Ok. The
 * appointment queries build CitasRepository and CitasService per call instead of keeping them in
 * fields.
 */
using Zenmevo.PrestadoresAPI.Controllers;
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories.Turnos;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Recepcion
{
    public class RecepcionController : WAController
    {

        private readonly RecepcionRepository recepcionRepository;
        private readonly RecepcionService recepcionService;
        protected readonly Webfeel.Application.ExternalIO.Services.PacientesExternalServices externalServices;
        public RecepcionController() : base()
        {
            // Built before RecepcionService, because the service receives these external services
            // in its constructor.
            externalServices = AppConfig.Instance.ExternalIOFactory.GetPacientesExternalServices(dbContext);
            recepcionService = new RecepcionService(dbContext:dbContext, externalServices: externalServices);
            recepcionRepository = new RecepcionRepository(dbContext);
        }

        #region GET

        public IEnumerable<EspacioFisico> GetSedesRecepcionesPuestos(int sedeID, int? idRecepcion = null)
        {
            return recepcionRepository.GetSedesRecepcionesPuestos(sedeID, idRecepcion);
        }

        public IEnumerable<RecepcionColaItem> GetColaItems(int sedeID, [FromUri] string[] estados, int recepcionID, DateTime desde, DateTime hasta)
        {
            // A recepcionID of -1 means no reception filter and becomes null. For example,
            // recepcionID=-1 queries every reception of the sede. Items come back oldest first by
            // FechaGenerado.
            return recepcionService.GetColas(sedeID, estados, recepcionID == -1 ? null : recepcionID, desde, hasta).OrderBy(i => i.FechaGenerado);
        }

        /// <summary>
        /// Open to unauthenticated requests. The state filter is fixed to LlamadoPorMedico, and
        /// omitted dates reach GetColas as null.
        /// </summary>
        [AllowAnonymous]
        public IEnumerable<RecepcionColaItem> GetColaItemsLlamador(int sedeID, int recepcionID, DateTime? desde = null, DateTime? hasta = null)
        {
            List<string> estados = new List<string>();
            estados.Add(RecepcionColaEstado.LlamadoPorMedico);
            return recepcionService.GetColas(sedeID, estados, recepcionID, desde, hasta).OrderBy(i => i.FechaGenerado);
        }

        [HttpGet]
        public IEnumerable<Cita> GetCitasEnEsperaHoy()
        {

            // The window runs from today's midnight to tomorrow's midnight minus 1 ms, so it ends
            // at 23:59:59.999 and excludes tomorrow. Unlike GetCitasActivasHoy, there is no sede
            // filter and only the ConfirmadoEnEspera state is used.
            var criterio = new CriterioBuscaCitasDTO()
            {
                desde = DateTime.Today,
                hasta = DateTime.Today.AddDays(1).AddMilliseconds(-1),
                estados = new List<string>() { CitaEstados.ConfirmadoEnEspera },
                TraerDatos = TraerDatos.DatosPaciente
            };
            var repository = new CitasRepository(dbContext);
            var citas = repository.GetCitasFiltered(criterio);
            var service = new CitasService(dbContext);
            // Fills patient data on the fetched list, then sorts by FechaHora and materializes the
            // result with ToList.
            service.CompletarPaciente(citas);
            return citas.OrderBy(s => s.FechaHora).ToList();
        }

        [HttpGet]
        public IEnumerable<Cita> GetCitasActivasHoy(int idSede, string estado)
        {
            // Same today-only window, restricted to one sede and the single state the caller
            // supplies, with additional fields requested as well.
            var criterio = new CriterioBuscaCitasDTO()
            {
                idSede = idSede,
                desde = DateTime.Today,
                hasta = DateTime.Today.AddDays(1).AddMilliseconds(-1),
                estados = new List<string>()
                    {
                        estado,
                    },
                TraerDatos = TraerDatos.CamposAdicionalesYDatosPaciente
            };
            var repository = new CitasRepository(dbContext);
            var citas = repository.GetCitasFiltered(criterio);
            var service = new CitasService(dbContext);
            service.CompletarPaciente(citas);

            return citas.OrderBy(s => s.FechaHora).ToList();
        }


        #endregion

        #region POST
        [HttpPost]
        public IHttpActionResult FinalizarItemCola(RecepcionColaItem item)
        {
            // The item goes to Atendido unchanged, so its IdPuesto is kept. Volver clears it
            // first.
            recepcionService.Atendido(item);
            return Ok();
        }

        [HttpPost]
        public IHttpActionResult ConfirmarCita(RecepcionColaItem item)
        {
            // Confirma la cita
            recepcionService.CitaConfirmada(item.Id, LoggedUserAlias, Startup.webApiSettings.UseCollate);
            return Ok();
        }

        [HttpPost]
        public IHttpActionResult CancelarCita(RecepcionColaItem item, string Comentario, string IDMotivo)
        {
            recepcionService.CitaCancelada(item.Id, LoggedUserAlias, IDMotivo, Comentario);
            return Ok();
        }

        /// <summary>
        /// Request-body shape for GuardarAdjuntos; model binding fills its public fields.
        /// </summary>
        public class AdjuntosParams
        {
            public int citaID;
            public int paciente;
            public string NroMatricula;
            public string TipoMatricula;
            public List<Files> Files;
        }


        [HttpPost]
        public async Task<IHttpActionResult> GuardarAdjuntos(AdjuntosParams adjuntos)
        {


            // The logged-in alias is passed so the service receives the acting user alongside the
            // files.
            await recepcionService.GuardarAdjuntos(adjuntos.citaID, adjuntos.TipoMatricula, adjuntos.NroMatricula, adjuntos.paciente, LoggedUserAlias, adjuntos.Files);
            return Ok();
        }

        [HttpGet]
        public async Task<IEnumerable<Files>> GetAdjuntosCita(int idCita)
        {
            return await recepcionService.GetAdjuntosCita(idCita, Startup.webApiSettings.UseCollate);
        }

        [HttpPost]
        public async Task<IHttpActionResult> EliminarAdjuntos(int idCita)
        {
            await recepcionService.EliminarAdjuntosCita(idCita);
            return Ok();
        }




        [HttpPut]
        public IHttpActionResult UpdateCitaPrestacion(RecepcionColaItem item, [FromUri] string prestadorEID = null)
        {
            var repository = new Webfeel.Application.Repositories.WebfeelRepository(dbContext);
            // Only the first prestación is sent. When Prestaciones is null or empty, nothing is
            // updated and the action still returns Ok.
            var prestacion = item.Cita.Prestaciones?.FirstOrDefault();
            if (prestacion != null)
            {
                // A blank EntityID is looked up from EntRoleID when that id is positive. For
                // example, EntityID "" with EntRoleID 12 takes EntityID from Coberturas.Get(12).
                // The plan below follows the same rule.
                if (string.IsNullOrWhiteSpace(prestacion.Cobertura.EntityID) && prestacion.Cobertura.EntRoleID > 0)
                {
                    var coberturaResult = repository.Coberturas.Get(prestacion.Cobertura.EntRoleID);
                    prestacion.Cobertura.EntityID = coberturaResult.EntityID;
                }
                if (string.IsNullOrWhiteSpace(prestacion.Plan.EntityID) && prestacion.Plan.EntRoleID > 0)
                {
                    var planResult = repository.Planes.Get(prestacion.Plan.EntRoleID);
                    prestacion.Plan.EntityID = planResult.EntityID;
                }

                // The query string can carry the literal text "null". It is turned into a real
                // null before the update.
                if (prestadorEID == "null")
                {
                    prestadorEID = null;
                }

                repository.Turnos.Citas.UpdateCitaPrestacion(item.Cita, prestadorEID);
            }



            return Ok();
        }
        #endregion

        #region post nuevo componente

        /// <summary>
        /// Request-body shape shared by Llamar and LlamarPorMedico: the queue item id and the
        /// puesto id.
        /// </summary>
        public class LlamarParams
        {
            public int IDColaItem;
            public int IDPuesto;
        }

        [HttpPost]
        public IHttpActionResult Llamar(LlamarParams pars)
        {
            recepcionService.Llamar(pars.IDColaItem, pars.IDPuesto, LoggedUserAlias);
            return Ok();
        }

        [HttpPost]
        public IHttpActionResult Volver(RecepcionColaItem item)
        {
            // Clearing the puesto before Atendido is what separates this action from
            // FinalizarItemCola.
            item.IdPuesto = null;
            recepcionService.Atendido(item);
            return Ok();
        }


        [HttpPost]
        public IHttpActionResult DevolverALaCola(int IDColaItem)
        {
            // Unlike the earlier actions, this one and the next three return the item produced by
            // the service in the response body.
            var item = recepcionService.DevolverALaCola(IDColaItem, Startup.webApiSettings.UseCollate);
            return Ok(item);
        }

        [HttpPost]
        public IHttpActionResult Atender(int IDColaItem)
        {
            // The second argument is passed as null here.
            var item = recepcionService.Atender(IDColaItem, null, Startup.webApiSettings.UseCollate);
            return Ok(item);
        }

        [HttpPost]
        public IHttpActionResult LlamarPorMedico(LlamarParams pars)
        {
            var item = recepcionService.LlamarPorMedico(pars.IDColaItem, pars.IDPuesto, LoggedUserAlias);
            return Ok(item);
        }

        [HttpPost]
        public IHttpActionResult RecibirPorMedico(int IDColaItem)
        {
            var item = recepcionService.AtenderPorMedico(IDColaItem);
            return Ok(item);
        }


        [HttpGet]
        public RecepcionColaItem GetRecepcionColaFromCita(int IdCita)
        {
            return recepcionService.GetColaItemByCita(IdCita, Startup.webApiSettings.UseCollate);
        }

        /// <summary>
        /// Returns every queue item recorded for the appointment. GetRecepcionColaFromCita returns
        /// a single item.
        /// </summary>
        [HttpGet]
        public IEnumerable<RecepcionColaItem> GerRecepcionColaFromCitaHistorico(int IdCita)
        {
            return recepcionService.GetColaItemByCitaHistorico(IdCita, Startup.webApiSettings.UseCollate);
        }

        [HttpGet]
        public IEnumerable<RecepcionColaItem> GetColaPacienteHoy(int idPaciente)
        {
            return recepcionService.GetColaPacienteHoy(idPaciente);
        }

        #endregion



    }

}
