using System;
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    /// <summary>Quien factura a la cobertura: sus convenios (relaciones PrestadorCobertura con coberturas o planes) y por quién
    /// factura (relaciones PrestadorEfector con empresas, sedes o agendables).</summary>
    public class Prestador : EntityRole
    {
        public Prestador() { RoleID = (int)Roles.Prestador; }

        public string Description { get; set; }

        public override void ReadXml() => Description = GetXmlValue(Definitions.Prestador?.Description);
    }
}

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>Una práctica de una cita, con su estado de autorización (Forzada, Cancelada y Manual se deciden en la
    /// institución; las demás, el financiador) y la respuesta que tuvo.</summary>
    public class CitaPrestacion
    {
        public int ID { get; set; }
        public Prestacion Prestacion { get; set; } = new Prestacion();
        public int Cantidad { get; set; }
        public string NroAfiliado { get; set; }
        public string AuthorizationStatus { get; set; }
        public string AuthorizationCode { get; set; }
        public string MotivoDeForzado { get; set; }
        public string MotivoCancelacion { get; set; }
        public int? NroBono { get; set; }
        public decimal? Copago { get; set; }
        public int SetID { get; set; }
        public string IdControlFinanciador { get; set; }
        public int AuthorizationRequestID { get; set; }
        public int AuthorizationResponseID { get; set; }
        public DateTime? AuthorizationRequestDateTime { get; set; }
        public AuthorizationResponse AuthorizationResponse { get; set; } = new AuthorizationResponse();
        public Plan Plan { get; set; }
        public Cobertura Cobertura { get; set; }
        public int? ProviderID { get; set; }
        public Prestador Provider { get; set; }
    }
}
