/*
 * SedeId and RecepcionId are plain integers that default to 0, while EspecialidadId and
 * MotivoConsultaId are nullable, so either may be omitted; MotivoConsultaDescrip and Comentarios
 * are free text.
 */
using System.Web;

namespace Zenmevo.PrestadoresAPI.Models.MiPortalSaludPacientes
{
     public class NuevoTurnoRecepcionDTO
    {         
            public int SedeId { get; set; }          
            public string Servicio { get; set; }
            public int RecepcionId { get; set; }
            public int? EspecialidadId { get; set; }
            public int? MotivoConsultaId { get; set; }
            public string MotivoConsultaDescrip { get; set; }
            public string Comentarios { get; set; }                  
    
    }
}
