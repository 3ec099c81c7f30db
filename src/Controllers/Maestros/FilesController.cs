/*
 * Passes file requests to FilesService, which is built on the inherited dbContext. Create hands
 * the FileDTO to the service's Insert and answers 200 OK, and Get returns the Files record for an
 * actId. Both rethrow any failure as a plain Exception carrying only the original message.
 */
using Zenmevo.PrestadoresAPI.Models;
using Zenmevo.PrestadoresAPI.Services;
using Zenmevo.Webfeel.Models;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Maestros {
    public class FilesController : WAController
    {
        private FilesService _FilesService;

        public FilesController() : base()
        {
            _FilesService = new FilesService(dbContext);
        }
        [HttpPost]
        public IHttpActionResult Create(FileDTO FileDTO)
        {
            try
            {
                _FilesService.Insert(FileDTO);
                return Ok();
            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }

        [HttpGet]
        public async Task<Files> Get(string actId)
        {
            try
            {
                return _FilesService.Get(actId);

            }
            catch (Exception e)
            {
                throw new Exception(e.Message);
            }
        }
    }
}
