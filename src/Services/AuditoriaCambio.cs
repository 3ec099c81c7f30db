/*
 * Holds seven settable string properties, Username, Grupo, Accion, Motivo, EntidadId,
 * EstadoInicial and EstadoFinal, and has no behavior; being internal, only its own assembly can
 * use it.
 */
using Dapper;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Services;

namespace Zenmevo.PrestadoresAPI.Services
{
    internal sealed class AuditoriaCambio
    {
        public string Username { get; set; }
        public string Grupo { get; set; }
        public string Accion { get; set; }
        public string Motivo { get; set; }
        public string EntidadId { get; set; }
        public string EstadoInicial { get; set; }
        public string EstadoFinal { get; set; }
    }
}
