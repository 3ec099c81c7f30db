/*
 * Reads and writes SOAP notes stored as XML inside clinical acts, together with the medicaments
 * and problems linked to each act. The constructor opens a second DBContext on the
 * ManualFarmaceutico connection string, which MedicamentServices uses alongside the main
 * dbContext. Each action creates its act, medicament and problem services on the shared dbContext
 * and stores them in fields. The post and put actions begin a transaction on dbContext before
 * creating those services and commit only after the act and both lists are written. Reading
 * deserializes the act's XML and then attaches its medicaments and problems.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Application.Services.Acts;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Enums;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Recepcion
{
    public class SoapNoteController : WAController
    {
        private ActService actService;
        private ActRepository actRepository;

        private ActVisorServices ActVisorService;
        private ProfesionalesRepository profesionalesRepository;
        private MedicamentServices MedicamentServices;

        private ProblemServices ProblemServices;
        protected internal DBContext dbContextManualFarma;

        public SoapNoteController() : base()
        {
            // Database context used only by MedicamentServices, next to the main dbContext.
            this.dbContextManualFarma = new DBContext(new SqlConnectionFactory(System.Configuration.ConfigurationManager.ConnectionStrings["ManualFarmaceutico"]?.ConnectionString));
            this.ActVisorService = new ActVisorServices(dbContext);
            actRepository = new ActRepository(dbContext);
            profesionalesRepository = new ProfesionalesRepository(dbContext);
        }

        public IEnumerable<ActVisorHeader> GetAll(int paciente, [FromUri] IEnumerable<int?> actTypeIDs = null)
        {
            return ActVisorService.GetAll(paciente, actTypeIDs);
        }

        // GET: Notas
        public async Task<SOAPNote> Get(string actID)
        {
            // Services are created per call and assigned to the fields, overwriting whatever an
            // earlier action stored there.
            actService = new ActService(dbContext);
            MedicamentServices = new MedicamentServices(dbContext, this.dbContextManualFarma);
            ProblemServices = new ProblemServices(dbContext);

            var act = actService.Get(actID);

            // When FromXML yields null, the medicament and problem lists are not loaded and null
            // is returned.
            var soapnote = SOAPNote.FromXML(act.XMLData);

            if (soapnote != null)
            {
                // Medicaments are read with the MedicamentIO_UseCollate setting rather than the
                // general UseCollate.
                soapnote.Medicaments = await this.MedicamentServices.GetByAct(actID, Startup.webApiSettings.MedicamentIO_UseCollate).ConfigureAwait(false);
                soapnote.Problems = await this.ProblemServices.GetByAct(actID);
            }

            return soapnote;
        }

        // POST: Notas
        [HttpPost]
        public async Task<Act> PostAsync([FromBody] SOAPNote soapnote, [FromUri] int paciente)
        {
            // Takes the EntRoleID of the caller's single Usuario role. If there is none,
            // UnauthorizedAccessException is thrown before any transaction starts. SingleOrDefault
            // also throws if two such roles exist.
            var usuario = LoggedPersonRoles.SingleOrDefault(lpr => lpr.RoleID == (int)Roles.Usuario)?.EntRoleID ?? throw new UnauthorizedAccessException();

            // The transaction starts before the services are built, so the act insert and both
            // list inserts share it.
            dbContext.BeginTransaction();
            actService = new ActService(dbContext);
            MedicamentServices = new MedicamentServices(dbContext, this.dbContextManualFarma);
            ProblemServices = new ProblemServices(dbContext);

            // The act type code depends on the CLEVER_DM app setting, matched case-insensitively
            // against "true". The mood is Evento.
            Act act = Act.NewAct(
                string.Equals(ConfigurationManager.AppSettings["CLEVER_DM"], "true", StringComparison.OrdinalIgnoreCase) ? 106375 : 10636,
                Act.ActMoodType.Evento);

            // The act's start date equals its creation time.
            act.ActDateFrom = act.CreationDT;
            act.XSDPath = Path.Combine(ConfigurationManager.AppSettings["SchemasPath"], "TeleConsulta_Seguimiento_V1.xsd");

            act.XMLData = SOAPNote.ToXML(soapnote);
            // Links the act to the patient from the URL and to the logged-in user as emitter.
            act.Participation = new List<Participation>()
            {
                new Participation() { ActID = act.ActID, EntRoleID = paciente, ParticipationType = (int)ParticipacionTipo.Paciente },
                new Participation() { ActID = act.ActID, EntRoleID = usuario, ParticipationType = (int)ParticipacionTipo.EmisorConsulta }
            };

            int newActID = actService.Insert(act);

            // Re-reads the act by the id returned from Insert, so the caller gets the stored
            // version.
            var newAct = actService.Get(newActID);

            // A list is inserted only when the note carries it. Null lists are skipped.
            if (soapnote.Medicaments != null)
            {
                await this.MedicamentServices.InsertActMedicamentList(soapnote.Medicaments, newAct.ActID, paciente);
            }

            if (soapnote.Problems != null)
            {
                await this.ProblemServices.InsertActProblemList(soapnote.Problems, newAct.ActID, paciente);
            }

            dbContext.CommitTransaction();
            return newAct;
        }

        // PUT: Notas
        [HttpPut]
        public async Task<SOAPNote> PutAsync([FromBody] SOAPNote soapnote, [FromUri] string actID, [FromUri] int paciente, [FromUri] int usuario)
        {
            // El autor de la nota es el usuario logueado, como en PostAsync, no el que venga en la URL
            usuario = LoggedPersonRoles.SingleOrDefault(lpr => lpr.RoleID == (int)Roles.Usuario)?.EntRoleID ?? throw new UnauthorizedAccessException();
            dbContext.BeginTransaction();
            actService = new ActService(dbContext);
            MedicamentServices = new MedicamentServices(dbContext, this.dbContextManualFarma);
            ProblemServices = new ProblemServices(dbContext);

            var act = actService.Get(actID);
            // The update time is stamped with local server time. The participation list is
            // replaced with the patient and the author.
            act.LastUpdateDT = DateTime.Now;
            act.XMLData = SOAPNote.ToXML(soapnote);
            act.Participation = new List<Participation>()
            {
                new Participation() { ActID = act.ActID, EntRoleID = paciente, ParticipationType = (int)ParticipacionTipo.Paciente },
                new Participation() { ActID = act.ActID, EntRoleID = usuario, ParticipationType = (int)ParticipacionTipo.EmisorConsulta }
            };
            actService.UpdateAct(act);
            // The lists are written through the same insert calls PostAsync uses, keyed by the
            // existing ActID.
            await this.MedicamentServices.InsertActMedicamentList(soapnote.Medicaments, act.ActID, paciente);
            await this.ProblemServices.InsertActProblemList(soapnote.Problems, act.ActID, paciente);

            dbContext.CommitTransaction();

            // Returns the incoming note rather than re-reading the stored act.
            return soapnote;
        }


    }
}
