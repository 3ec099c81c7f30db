namespace Zenmevo.Webfeel.Application.Messaging
{
    /// <summary>La API de campañas de WhatsApp: su dirección, su token y los datos de la campaña con que se envían los mensajes.</summary>
    public class WhatsAppCampaignSettings
    {
        public string BaseUrl { get; set; }
        public string Token { get; set; }
        public int TipoDeCampana { get; set; }
        public int IdProcesoCalvevia { get; set; }
        public string CampanaCod { get; set; }
        public int TipoDeTemplate { get; set; }
    }
}
