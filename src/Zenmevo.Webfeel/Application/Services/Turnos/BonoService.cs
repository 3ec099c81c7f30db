using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Application.Services.Turnos
{
    /// <summary>Costos de copago por plan (CopagoPlan) vigentes hoy: el de la práctica o, si no tiene, el general del plan.</summary>
    public class CopagoService : RepositoryBase
    {
        public CopagoService(DBContext dbContext) : base(dbContext) { }

        /// <summary>
        /// A non-numeric plan gives null. Only rows valid today count, with null dates open. The
        /// practice's own row sorts before the plan's general one (IDPrestacion NULL).
        /// </summary>
        public decimal? GetCostoByPlan(string planID, string prestacionID) =>
            !int.TryParse(planID, out int plan) ? (decimal?)null : ExecuteScalar<decimal?>(@"SELECT TOP 1 Costo FROM CopagoPlan
 WHERE IDPlan = @plan AND (IDPrestacion = @prestacionID OR IDPrestacion IS NULL) AND (DateFrom IS NULL OR DateFrom <= GETDATE()) AND (DateTo IS NULL OR DateTo >= GETDATE())
 ORDER BY CASE WHEN IDPrestacion IS NULL THEN 1 ELSE 0 END", new { plan, prestacionID });
    }

    /// <summary>Bonos de las citas: cada uno por una práctica, con la cantidad autorizada y el copago que el plan de la cita fija
    /// para ella. El número queda en la cita (DWCitas.NroFactura) y, con el copago, en la autorización de su XMLData.</summary>
    public class BonoService : RepositoryBase
    {
        public BonoService(DBContext dbContext) : base(dbContext) { }

        /// <summary>Para la práctica de una cita autorizada como un todo (Cita/Autorizacion).</summary>
        public int GenerarBono(int idCita, string condIVA, string idControlFinanciador, string nroCola, string codServicio, string prestacionID) =>
            Generar(idCita, prestacionID, false, new { condIVA, idControlFinanciador, nroCola, codServicio, coberturaID = (int?)null, ivaPaciente = (string)null, cuitCuil = (string)null });

        /// <summary>Para una de las prácticas de una cita de varias (Cita/Prestaciones), con la cobertura y los datos fiscales del paciente.</summary>
        public int GenerarBonoMulti(int idCita, string condIVA, string idControlFinanciador, string nroCola, string codServicio, int coberturaID, string prestacionID, string ivaPaciente, string cuitCuil) =>
            Generar(idCita, prestacionID, true, new { condIVA, idControlFinanciador, nroCola, codServicio, coberturaID = (int?)coberturaID, ivaPaciente, cuitCuil });

        /// <summary>
        /// datos must carry every INSERT parameter but idCita and fecha, with nulls for the unused
        /// ones.
        /// </summary>
        private int Generar(int idCita, string prestacionID, bool multi, object datos) =>
            InTransaction(() =>
            {
                var io = new DWCitasIO(dbContext.Connection, dbContext.Transaction);
                var cita = io.Get(idCita).GetAwaiter().GetResult() ?? throw new BusinessException("La cita " + idCita + " no tiene cobertura registrada");
                var prestacion = Query<Prestacion>("SELECT EntityID, Code, Description FROM Prestacion WHERE EntityID = @prestacionID", new { prestacionID }).FirstOrDefault()
                    ?? throw new BusinessException("No existe la prestación " + prestacionID);
                var xml = string.IsNullOrWhiteSpace(cita.XMLData) ? null : XDocument.Parse(cita.XMLData);
                // In a multi cita the practice must be listed, or it throws even without XML. A
                // single cita may lack Autorizacion, and then the quantity is 1.
                var autorizacion = multi
                    ? xml?.XPathSelectElements("Cita/Prestaciones/Prestacion").FirstOrDefault(p => (string)p.Element("EntityID") == prestacionID)?.Element("Autorizacion")
                        ?? throw new BusinessException("La prestación " + prestacionID + " no está en la cita " + idCita)
                    : xml?.XPathSelectElement("Cita/Autorizacion");
                // Refused when ResponseCode starts with "M", IsAuthorized is "false", or a
                // Cancelada element exists.
                if (autorizacion != null && (((string)autorizacion.Element("ResponseCode"))?.StartsWith("M") == true
                    || (string)autorizacion.Element("IsAuthorized") == "false" || autorizacion.Element("Cancelada") != null))
                    throw new BusinessException("La prestación " + prestacionID + " no está autorizada");
                // A missing, unparsable or non-positive AuthorizedQuantity counts as 1.
                decimal cantidad = decimal.TryParse((string)autorizacion?.Element("AuthorizedQuantity"), out decimal autorizada) && autorizada > 0 ? autorizada : 1;
                // The cita holds the plan's EntityID; CopagoPlan is looked up by the plan's
                // EntRoleID.
                int? plan = ExecuteScalar<int?>("SELECT TOP 1 EntRoleID FROM EntityRole WHERE EntityID = @IDPlan AND RoleID = @role", new { cita.IDPlan, role = (int)Roles.Plan });
                // Without a plan or a cost, costo and copago stay null.
                decimal? costo = new CopagoService(dbContext).GetCostoByPlan(plan?.ToString(), prestacionID);

                var bono = new Dapper.DynamicParameters(datos);
                bono.AddDynamicParams(new { idCita, fecha = DateTime.Now });
                int nroBono = ExecuteScalar<int>(@"INSERT INTO Bono (IDCita, Fecha, CondIVA, IDControlFinanciador, NroCola, CodServicio, IDCobertura, IvaPaciente, CuitCuil)
 OUTPUT INSERTED.NroBono VALUES (@idCita, @fecha, @condIVA, @idControlFinanciador, @nroCola, @codServicio, @coberturaID, @ivaPaciente, @cuitCuil)", bono);
                // Copago is unit cost times quantity, e.g. 150 × 2 = 300.
                Execute(@"INSERT INTO BonoPrestacion (NroBono, PrestacionID, PrestacionCode, Cantidad, CostoUnitario, Copago)
 VALUES (@nroBono, @EntityID, @Code, @cantidad, @costo, @copago)", new { nroBono, prestacion.EntityID, prestacion.Code, cantidad, costo, copago = costo * cantidad });
                autorizacion?.SetElementValue("NumeroBono", nroBono);
                // A null copago removes the Copago element.
                autorizacion?.SetElementValue("Copago", costo * cantidad);
                // The bono number and the XML are written to the cita in the same transaction as
                // the bono.
                io.Update(idCita, nroBono, null, xml);
                return nroBono;
            });

        /// <summary>
        /// Restricts to a bono of that cita; a null ticket or codServicio drops that filter.
        /// </summary>
        private const string Linea = @" FROM BonoPrestacion WHERE NroBono = @nroBono AND PrestacionCode = @prestacionCode AND NroBono IN (SELECT b.NroBono FROM Bono b
 WHERE b.IDCita = @citaID AND (@ticket IS NULL OR b.NroCola = @ticket) AND (@codServicio IS NULL OR b.CodServicio = @codServicio))";

        /// <summary>El copago de la práctica del bono de la cita (ticket: el número de cola del bono); null si no hay tal bono.</summary>
        public decimal? GetCopago(int citaID, int nroBono, string ticket, string codServicio, int prestacionCode) =>
            ExecuteScalar<decimal?>("SELECT Copago" + Linea, new { citaID, nroBono, ticket, codServicio, prestacionCode });

        /// <summary>Cambia la cantidad de la práctica del bono; el copago pasa a ser el costo unitario por la cantidad.</summary>
        public decimal? SetCopago(int citaID, int nroBono, string ticket, string codServicio, int prestacionCode, decimal cantidad)
        {
            var param = new { citaID, nroBono, ticket, codServicio, prestacionCode, cantidad };
            // Removing " FROM BonoPrestacion" lets the same WHERE serve the UPDATE, so Linea must
            // keep that exact opening. E.g. unit cost 150 and quantity 3 → copago 450. With no
            // rows changed, null is returned and the cita is left alone.
            if (Execute("UPDATE BonoPrestacion SET Cantidad = @cantidad, Copago = CostoUnitario * @cantidad" + Linea.Replace(" FROM BonoPrestacion", ""), param) == 0)
                return null;
            // Read back to get the value the database computed.
            decimal? copago = GetCopago(citaID, nroBono, ticket, codServicio, prestacionCode);
            var io = new DWCitasIO(dbContext.Connection, dbContext.Transaction);
            var xml = io.Get(citaID).GetAwaiter().GetResult()?.XMLData is string data && data.Length > 0 ? XDocument.Parse(data) : null;
            // Searches both each practice's authorization and Cita/Autorizacion, matching the
            // NumeroBono that Generar wrote.
            var autorizacion = xml?.XPathSelectElements("Cita/Prestaciones/Prestacion|Cita").Select(p => p.Element("Autorizacion"))
                .FirstOrDefault(a => (string)a?.Element("NumeroBono") == nroBono.ToString());
            if (autorizacion != null)
            {
                autorizacion.SetElementValue("Copago", copago);
                // Only the XML changes; the cita's bono number is left as it was.
                io.Update(citaID, null, null, xml);
            }
            return copago;
        }
    }
}
