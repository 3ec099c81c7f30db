/*
 * Exposes esquema endpoints over EsquemaService: lookup by ID, a date-bounded list per agenda,
 * insert, update, delete with an optional end date, and reassignment of an esquema from one
 * agendable to another. A single service is built per controller from the inherited dbContext.
 * Each action forwards to that service, adding the caller's alias on every write.
 */
using System;
using System.Collections.Generic;
using System.Web.Http;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.DTO;

namespace Zenmevo.PrestadoresAPI.Controllers.Agendas
{
    public class EsquemasController : WAController
    {
        private EsquemaService esquemaService;

        public EsquemasController()
        {
            esquemaService = new EsquemaService(dbContext);
        }

        [HttpGet]
        public Esquema Get(int ID)
        {
            return esquemaService.Get(ID);
        }

        /// <summary>
        /// Por defecto, se devuelven los esquemas agendables a partir de hoy.
        /// </summary>
        /// <param name="agenda"></param>
        /// <param name="desde"></param>
        /// <param name="hasta"></param>
        /// <returns></returns>
        [HttpGet]
        public IEnumerable<Esquema> GetByAgenda(int agenda, DateTime? desde = null, DateTime? hasta = null, bool TurnoAcordado = false)
        {
            bool tienePermiso = this.RequestAppPermissions.DefinicionAgendas.AccessFlag;
            
            // Only the start is defaulted, to today at midnight; a null hasta reaches the service
            // unchanged.
            desde = desde ?? DateTime.Today;

            return esquemaService.GetByAgenda(agenda, desde, hasta, TurnoAcordado);
        }

        [HttpPost]
        public Resultado<Esquema> Insert(Esquema esquema)
        {
            return esquemaService.InsertEsquema(esquema, LoggedUserAlias);
        }

        [HttpPut]
        public Resultado Update(Esquema esquema)
        {
            return esquemaService.UpdateEsquema(esquema, LoggedUserAlias);
        }

        [HttpPut]
        public Resultado Delete(EsquemaBorrar esquemaBorrar)
        {
            if (esquemaBorrar == null) throw new ArgumentNullException("esquemaBorrar");
            return esquemaService.DeleteEsquema(esquemaBorrar.EsquemaID, esquemaBorrar.FechaBaja, LoggedUserAlias);
        }

        [HttpPost]
        public TurnosReasignadosResultDTO ReassignEsquema(
            int agendaOrigenID, int agendableOrigenID,
            int agendableDestinoID, string fechaEsquemaStr, bool forzar,
            string horaDesde = null, string horaHasta = null)
        {
            
            // Date and hour arguments stay as strings for the service to interpret, and the last
            // argument is always an empty string.
            return this.esquemaService.ReasignarEsquema(agendaOrigenID, agendableOrigenID,
                agendableDestinoID, fechaEsquemaStr, LoggedUserAlias, forzar,horaDesde,horaHasta, "");
        }

    }

    public class EsquemaBorrar
    {
        public int EsquemaID { get; set; }
        public DateTime? FechaBaja { get; set; }
    }
}
