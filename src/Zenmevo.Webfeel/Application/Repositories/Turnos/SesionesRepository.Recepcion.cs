/*
 * Loads one session by IdSesion, returning null when none matches; if several rows match, it takes
 * the first.
 */
using System.Linq;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.Application.Repositories.Turnos
{
    public partial class SesionesRepository
    {
        public Sesion Get(int idSesion) =>
            Query<Sesion>("SELECT IdSesion, AgendaID, PacienteID, DiaSemana, Hora, Periodicidad, VigenciaDesde, VigenciaHasta FROM Sesion WHERE IdSesion = @idSesion", new { idSesion }).FirstOrDefault();
    }
}
