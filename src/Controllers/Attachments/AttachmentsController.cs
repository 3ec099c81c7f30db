/*
 * Exposes an Upload endpoint that binds an AttachmentsParamsDTO and hands its parent act id,
 * attachments and participations to AttachmentsService, then answers 200 with no body. The
 * controller builds its own DBContext with the parameterless constructor and shares it with that
 * service.
 */
using System.Collections.Generic;
using System.Web.Http;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models.DTO;

namespace Zenmevo.PrestadoresAPI.Controllers.Attachments
{
    public class AttachmentsController : WAController
    {
        private readonly AttachmentsService attachmentsService;
        protected readonly DBContext dBContext;


        public AttachmentsController()
        {
            dBContext = new DBContext();
            attachmentsService = new AttachmentsService(dBContext);
        }

        [HttpPost]
        public IHttpActionResult Upload(AttachmentsParamsDTO attachmentsParams )
        {
            attachmentsService.Upload( attachmentsParams.ActParentID, attachmentsParams.Attachments, attachmentsParams.Participations);
            return Ok();
        }

        public class AttachmentsParamsDTO
        {
            public string ActParentID;
            public List<AttachmentDTO> Attachments;
            public List<ParticipationDTO> Participations;
        }
    }
}
