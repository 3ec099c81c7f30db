using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.Application.Services
{
    public partial class PrestadorServices
    {
        /// <summary>El prestador que factura a la cobertura (o al plan) la cita del agendable en la sede o empresa; null si no hay convenio.</summary>
        public Prestador GetPrestadorCita(int coberturaID, int planID, int agendableID, int? empresaID = null, int? sedeID = null, bool useCollate = false) =>
            new PrestadoresRepository(dbContext).GetParaCita(coberturaID, planID, agendableID, empresaID, sedeID, useCollate);
    }
}
