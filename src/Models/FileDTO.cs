/*
 * Carries one Files object with its category, user and IdAtencion, plus the participations it
 * attaches to.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using System;
using System.Collections.Generic;
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models
{
    public class FileDTO
    {
        /// <summary>
        /// Obsoleto: usar Participations a partir de ahora
        /// </summary>
        [Obsolete("Usar Participations a partir de ahora")]
        public int? ParticipationId { get; set; }
        public int FileCategory { get; set; }
        public string Usuario { get; set; }
        public string IdAtencion { get; set; }
        public Files File { get; set; }
        /// <summary>
        /// Has no initializer, so it is null when the sender omits it and must be checked before
        /// enumeration.
        /// </summary>
        public IEnumerable<ParticipationDTO> Participations { get; set; }
    }
}
