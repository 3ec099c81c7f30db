using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Application;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Application.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.Orders;
using Zenmevo.PrestadoresAPI.Services;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using TheArtOfDev.HtmlRenderer.PdfSharp;
using Zenmevo.PrestadoresAPI.Models;
using static Zenmevo.PrestadoresAPI.Services.RecetaElectronicaServices;
using Newtonsoft.Json;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Net;
using System.Configuration;
using Barcoder.Renderer.Image;
using Barcoder.Code128;
using System.Diagnostics.Eventing.Reader;
using static System.Net.WebRequestMethods;
using System.Web.Http.Controllers;
using System.Data.Entity.Validation;
using AutoMapper;
using Zenmevo.PrestadoresAPI.Models.RecetaElectronica;
using System.Collections;
using System.Security.Principal;
using System.Security.Policy;
using System.Data.Entity;

namespace Zenmevo.PrestadoresAPI.Controllers.Orders
{
    /// <summary>
    /// Controlador que recibe y procesa los request HTTP sobre el recurso Órdenes de Atención
    /// </summary>
    public class OrdenesController : WAController
    {
        private OrderServices orderServices;
        private FarmalinkServices farmalinkServices;
        private RecetaElectronicaServices recetaElectronicaServices;

        public OrdenesController()
        {
            // Web API creates a new controller for each request, so this runs on every call.
            orderServices = new OrderServices(dbContext);

            var farmalinkConfigs = new Dictionary<string, FarmalinkConfig>();

            // FarmalinkConfig.json is read from the application root on every instantiation. If
            // the file is missing or unreadable, the constructor throws and no action of this
            // controller can run.
            using (StreamReader r = new StreamReader(System.Web.Hosting.HostingEnvironment.ApplicationPhysicalPath + "/FarmalinkConfig.json"))
            {
                string json = r.ReadToEnd();
                farmalinkConfigs = JsonConvert.DeserializeObject<Dictionary<string, FarmalinkConfig>>(json);

            }
            farmalinkServices = new FarmalinkServices(dbConnectionFactory, farmalinkConfigs);
            recetaElectronicaServices = new RecetaElectronicaServices(dbContext);
        }

        #region api/Ordenes/GenericOrder - POST



        #region api/Ordenes/GenericOrder - POST
        /// <summary>
        /// Crea un PDF a partir de la información de la Orden Generica recibida
        /// en el body del request.
        /// </summary>
        /// <param name="order">OrdenGenerica creada, con los objetos a dibujar en el PDF.</param>
        /// <returns>Retorna el objeto recibido como parámetro mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client</returns>
        /// <example>
        /// data = {
        /// PatientEntRoleID : 12345 ,
        ///  Generico: true,
        ///  Clinico: true,
        ///  Observacion: "Lorem ipsum", 
        ///  PrescriptorProfesional: {
        ///    PersonID: 10001,
        ///    EntRoleID: 1004,
        ///    FirstName: "Nombre", 
        ///    LastName: "Apellido",
        ///    Matricula: 123456,
        ///    ActiveTermID: 2,
        ///    Telephones: [{ TypeID: 2, Number: "000000000"}]
        ///  },
        ///  Practicas: [
        ///    {
        ///      ServiceID: 40157,
        ///      Name: "Extraccion en consultorio"
        ///    }
        ///  ]
        /// }
        /// </example>
        [HttpPost]
        public GenericOrder PostGenericOrder(GenericOrder order, string parentActID = null)
        {
            string bodyTextFile = ConfigurationManager.AppSettings["OrdenPdfTemplate"];
            // GenerateOrder returns the same instance it receives, so the cast back to
            // GenericOrder holds.
            return (GenericOrder)GenerateOrder(order, parentActID, bodyTextFile);
        }
        #endregion

        /// <summary>
        /// Crea un PDF a partir de la información de la Orden de Laboratorio recibida
        /// en el body del request.
        /// </summary>
        /// <param name="order">OrdenLaboratorio creada, con los objetos a dibujar en el PDF.</param>
        /// <returns>Retorna el objeto recibido como parámetro mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client</returns>
        /// <example>
        /// data = {
        /// PatientEntRoleID : 12345 ,
        ///  Generico: true,
        ///  Clinico: true,
        ///  Observacion: "Lorem ipsum", 
        ///  PrescriptorProfesional: {
        ///    PersonID: 10001,
        ///    EntRoleID: 1004,
        ///    FirstName: "Nombre", 
        ///    LastName: "Apellido",
        ///    Matricula: 123456,
        ///    ActiveTermID: 2,
        ///    Telephones: [{ TypeID: 2, Number: "000000000"}]
        ///  },
        ///  Practicas: [
        ///    {
        ///      ServiceID: 40157,
        ///      Name: "Extraccion en consultorio"
        ///    }
        ///  ]
        /// }
        /// </example>
        [HttpPost]
        public OrderLaboratorio PostOrderLaboratorio(OrderLaboratorio order, string parentActID = null)
        {
            string bodyTextFile = ConfigurationManager.AppSettings["OrdenPdfTemplate"];
            return (OrderLaboratorio)GenerateOrder(order, parentActID, bodyTextFile);
        }

        /// <summary>
        /// Crea un PDF a partir de la información de la Derivación recibida
        /// en el body del request.
        /// </summary>
        /// <param name="order">Derivación creada, con los objetos a dibujar en el PDF.</param>
        /// <returns>Retorna el objeto recibido como parámetro mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client</returns>
        [HttpPost]
        public Derivacion PostDerivacion(string parentActID, Derivacion derivacion)
        {
            // No template file is passed here, so bodyTextFile reaches GenerateBodyPDF as null.
            return (Derivacion)GenerateOrder(derivacion, parentActID);
        }

        /// <summary>
        /// Crea un PDF a partir de la información de la Receta recibida
        /// en el body del request.
        /// </summary>
        /// <param name="order">Receta creada, con los objetos a dibujar en el PDF.</param>
        /// <returns>Retorna el objeto recibido como parámetro mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client</returns>
        /// <example>
        /// var data = {
        /// 	patientEntRoleID: 123456,
        /// 		medicaments: [
        /// 			{
        /// 				"presentation": "aqua fresh",
        ///   "type": "pasta dental",
        ///   "drug": "sodio lauril sulfato",
        ///   "instruction": "administrar por vía oral"
        /// },
        /// {
        /// 				"presentation": "dolex",
        ///   "type": "jarabe",
        ///   "drug": "paracetamol",
        ///   "instruction": "cada 8 horas"
        /// }
        /// ]
        ///     }
        /// </example>
        [HttpPost]
        public Receta PostReceta(string parentActID, Receta receta)
        {
            return (Receta)GenerateOrder(receta, parentActID);
            
        }

        /// <summary>
        /// Crea un PDF a partir de la información de la Indicación recibida
        /// en el body del request.
        /// </summary>
        /// <param name="order">Indicación creada, con los objetos a dibujar en el PDF.</param>
        /// <returns>Retorna el objeto recibido como parámetro mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client</returns>
        [HttpPost]
        public Indicacion PostIndicacion(string parentActID, Indicacion indicacion)
        {
            return (Indicacion)GenerateOrder(indicacion, parentActID);
        }

        [HttpGet]
        public async Task<TokenDTO> GetRecetasAppToken()
        {
            return await recetaElectronicaServices.GetTokenAsync();
        }

        #endregion

        /// <summary>
        /// Crea PDF de la información de la orden recibida
        /// </summary>
        /// <param name="order"> Ordenes a crear y dibujar.</param>
        /// <param name="ParentActID"> acto de actualización.</param>
        /// <param name="bodyTextFile"> archivo de texto.</param>
        /// <returns>Retorna el objeto Orden mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client</returns>
        [HttpPost]
        public Order GenerateOrder(Order order, [FromUri] string ParentActID = null, string bodyTextFile = null,string sedeId = null)
        {
            int orderActType;
            var orderTime = OrderServices.GetTime().ToString();
            // The time string must be at least 13 characters long. Substring takes the 8
            // characters starting at index 5, and a shorter string throws
            // ArgumentOutOfRangeException. idInterno is therefore always 12 characters: "9209"
            // followed by those 8.
            string idInterno = "9209" + orderTime.Substring(5, 8);
            // NroOrden must be set before the switch, because the Receta branch encodes it into
            // the barcode.
            order.NroOrden = idInterno + OrderServices.GenerateEAN13Code(idInterno);
            string nomOrden;
            switch (order)
            {
                case OrderLaboratorio _:
                    nomOrden = "Order_Laboratorio_";
                    orderActType = ActType.OrdenLaboratorio;
                    break;
                case GenericOrder _:
                    nomOrden = "Orden_";
                    orderActType = (int)OrderType.OrdenGenerica;
                    break;
                case Derivacion derivacion:
                    nomOrden = "Derivacion_";
                    orderActType = (int)OrderType.Derivacion;
                    // The agendable is loaded only when the caller sent just its ID. If both the
                    // object and the ID are sent, the object is kept.
                    if (derivacion.AgendableDerivado == null && derivacion.AgendableDerivadoID != null)
                    {
                        derivacion.AgendableDerivado = new AgendablesRepository(dbContext).Get((int) derivacion.AgendableDerivadoID, false);
                    }
                    break;
                case Receta receta:
                    nomOrden = "Prescription_";
                    orderActType = (int)OrderType.Receta;
                    using (MemoryStream ms = new MemoryStream())
                    {
                        // The barcode is stored as a data URI so the PDF body can embed it without
                        // a separate file.
                        var renderer = new ImageRenderer(10, 40, ImageFormat.Jpeg, 75);
                            renderer.Render(Code128Encoder.Encode(order.NroOrden), ms);
                        receta.Barcode64 = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
      
                    }
                    break;
                case Indicacion _:
                    nomOrden = "Indication_";
                    orderActType = (int)OrderType.Indicacion;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // When called from PostDerivacion, PostReceta or PostIndicacion, bodyTextFile is null.
            // sedeId is null unless the caller supplies it.
            string bodyText = orderServices.GenerateBodyPDF(order, bodyTextFile,sedeId);

            // Se genera el nombre del archivo del PDF.
            string webfeel_pdfPath = ConfigurationManager.AppSettings["PDFPath"];
            if (string.IsNullOrWhiteSpace(webfeel_pdfPath))
            {
                throw new BusinessException("El directorio de creacion de PDFs no se encuentra configurado");
            }

            string file = nomOrden + order.NroOrden + ".pdf";
            // There is no separator between the setting and the file name, so PDFPath must end
            // with a directory separator.
            string PdfDestRelativePath = webfeel_pdfPath + file;

            // Crear PDF
            try
            {
                if (!Directory.Exists(webfeel_pdfPath)) Directory.CreateDirectory(webfeel_pdfPath);

                PdfDocument pdf = PdfGenerator.GeneratePdf(bodyText, PdfSharp.PageSize.A4, 20);
                pdf.Save(PdfDestRelativePath);
            }
            catch (Exception ex)
            {
                // Any failure while creating the directory or rendering and saving the PDF reaches
                // the client as a BusinessException that carries only the original message.
                throw new BusinessException("Error al crear el directorio o rendirizar el archivo PDF: " + ex.Message);
            }

            // Only the file name is stored, without the directory. SendOrderByMail and DeleteOrder
            // add the PDFPath setting back.
            order.PDFPath = nomOrden + order.NroOrden + ".pdf";
            // The act is created only after the PDF has been saved, so a rendering failure leaves
            // no act behind.
            string actID = orderServices.CrearOrderAct(order, orderActType, ParentActID);
            order.ActID = actID;
            return order;
        }

        /// <summary>
        /// Crea un PDF a partir de la información de la Receta v2.
        /// Flujo de receta electrónica implementando con tecnología CKS.
        /// </summary>
        /// <param name="sedeId">Id de sede de la receta</param>
        /// <param name="receta">Entidad de la Receta a crear</param>
        /// <returns>Retorna el objeto recibido como parámetro mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client a partir de la tecnología CKS</returns>
        [HttpPost]
        public async Task<Receta> PostRecetaV2Async(string parentActID, string sedeId, Receta receta)
        {
            return (Receta)await GenerateOrderV2(parentActID, sedeId, receta);
        }


        ///<summary>Crea un PDF a partir de la información de la indicación v2.
        /// Flujo de receta electrónica implementando con tecnología CKS.
        /// </summary>
        /// <param name="sedeId">Id de sede de la receta</param>
        /// <param name="indicacion">Entidad de la Indicación a crear</param>
        /// <returns>Retorna el objeto recibido como parámetro mas la variable PDFPath, que es
        /// el nombre para acceder al PDF creado del lado del client a partir de la tecnología CKS</returns>
        [HttpPost]
        public async Task<Indicacion> PostIndicacionV2(string parentActID, string sedeId, Indicacion indicacion)
        {
            return (Indicacion)await GenerateOrderV2(parentActID, sedeId, indicacion);
        }

        [HttpPost]
        public async Task<Order> GenerateOrderV2(string ParentActID, string sedeId, [FromBody]Order order, int? entRoleIdCobertura = null)
        {
            var parentAct = new ActRepository(dbContext).Get(ParentActID);
            // If the parent act has no XMLData or no AssesmentObs node, Observacion keeps whatever
            // the client sent. Otherwise it is replaced with the diagnosis.
            var obsDx = parentAct.XMLData?.XPathSelectElement("/ACT/ASSESMENT/AssesmentObs")?.Value;
            if (!string.IsNullOrEmpty(obsDx))
                order.Observacion = "Diag: " + obsDx;

            int orderActType;
            string nomOrden;
            var recetaPdfModel = new RecetaPdf();

            switch (order)
            {
                case Receta receta:
                    // A null CodificarDatosPersonales is treated as false. NroOrden and the PDF
                    // content both come from the receta service, not from a locally generated
                    // number.
                    recetaPdfModel = await recetaElectronicaServices.GeneratePdf(receta, sedeId, ParentActID, entRoleIdCobertura, order.CodificarDatosPersonales ?? false);
                    order.NroOrden = recetaPdfModel.NroOrden;
                    order.Base64Pdf = recetaPdfModel.Base64;
                    nomOrden = "Prescription_";
                    orderActType = (int)OrderType.Receta;
                    break;
                case Indicacion indicacion:
                    recetaPdfModel = await recetaElectronicaServices.GeneratePdf(indicacion, sedeId, ParentActID, entRoleIdCobertura, order.CodificarDatosPersonales ?? false);
                    order.NroOrden = recetaPdfModel.NroOrden;
                    order.Base64Pdf = recetaPdfModel.Base64;
                    nomOrden = "Indication_";
                    orderActType = (int)OrderType.Indicacion;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // No file is written in this flow. PDFPath is still filled in with the same naming
            // pattern as GenerateOrder, and the PDF travels in Base64Pdf.
            order.PDFPath = nomOrden + order.NroOrden + ".pdf";

            string actID = orderServices.CrearOrderAct(order, orderActType, ParentActID);
            order.ActID = actID;
            return order;
        }

        [HttpDelete]
        public async Task<IHttpActionResult> DeleteOrder(string actID)
        {
            string webfeel_pdfPath = ConfigurationManager.AppSettings["PDFPath"];
            if (string.IsNullOrWhiteSpace(webfeel_pdfPath))
            {
                throw new BusinessException("El directorio de creacion de PDFs no se encuentra configurado");
            }

            // The configured PDF directory is passed along so the service can locate the order's
            // file.
            await orderServices.DeleteOrder(actID, webfeel_pdfPath).ConfigureAwait(false);

            return Ok();
        }

        /// <summary>Returns the name of the PDF file in Webfeel's server
        /// </summary>
        /// <param name="actID">Ídentificador del un Act. Debe ser del type Orden, Derivación ó Reseta</param>
        /// <returns>Nombre del PDF. Ejem: Orden_99-99-99.pdf </returns>
        [HttpGet]
        public string GetPDFPath(string actID)
        {
            return orderServices.GetPDFPath(actID);
        }

        /// <summary>
        /// Se utiliza la cuenta de correo definida en EmailSettings.EmailSenderConfig en el Web.Config del WebFeel para el envío del mail
        /// </summary>
        [HttpPost]
        public Resultado SendOrderByMail(string actID, string email = null, string sistemaExternoID = null, string sedeId = null)
        {
            Resultado res = new Resultado();
            res.setOK();

            string nombreSistemaExterno = Startup.webApiSettings.UrlCliente;
            var emailConfig = AppConfig.Instance.WebfeelSettings.EmailSettings.EmailSenderConfig;
            string from = AppConfig.Instance.WebfeelSettings.EmailSettings.Remitente;


            // A missing PDFPath setting still throws, because this check sits outside the try that
            // turns failures into warnings.
            string pdfPath = ConfigurationManager.AppSettings["PDFPath"];
            if (string.IsNullOrWhiteSpace(pdfPath))
            {
                throw new BusinessException("El directorio de creacion de PDFs no se encuentra configurado");
            }

            // The order is fetched outside the try, so an error here propagates instead of
            // becoming a warning.
            Order order = orderServices.GetOrder(actID);
            string fullPDFPath = pdfPath + order.PDFPath;
            try
            {

                var practicas = new List<Webfeel.Models.Service>();
                if (order is GenericOrder genericOrder)
                {
                    practicas = genericOrder.Practicas;
                }

                // Laboratory orders use their own forced destination setting. All other order
                // types share OrdenDestinationEmailForzado.
                var mailTo = order is OrderLaboratorio? ConfigurationManager.AppSettings["OrdenLaboratorioDestinationEmailForzado"]: ConfigurationManager.AppSettings["OrdenDestinationEmailForzado"];
                var emailBodyPath = ConfigurationManager.AppSettings["OrdenEmailTemplate"];
                orderServices.SendOrderByMail(actID,
                    email,
                    nombreSistemaExterno,
                    from,
                    fullPDFPath,
                    emailConfig, mailTo, emailBodyPath,
                    practicas, sedeId);
            }
            catch (Exception ex)
            {
                // Mail failures do not fail the request. The result stays OK and carries the
                // exception message as a warning.
                res.setOKConAvisos(ex.Message);
            }

            return res;
        }

        #region api/Ordenes/SendFarmalink - POST
        /// <summary>
        /// Envia una Receta a Farmalink para su resolución
        /// </summary>
        /// <param name="farmalinkDTO">DTO para el envio a Farmalink</param>
        /// <returns></returns>
        [HttpPost]
        public Resultado SendFarmalink(FarmalinkDTO farmalinkDTO)
        {

            Sede sede = new WebfeelRepository(dbContext).Sedes.Get(farmalinkDTO.IdSede);


            // The last argument is true only when the sede's Localidad is exactly "CABA".
            return farmalinkServices.SendFarmalink(farmalinkDTO.EsDiabeticos, farmalinkDTO.NroReceta, farmalinkDTO.ActID, farmalinkDTO.Medicaments, sede.Domicilio.Localidad == "CABA");

        }

        #endregion

        /// <summary>
        /// Envia una Receta Electronica para CABA
        /// </summary>
        /// <channel>Api Key de prestadoresConApp</channel>
        [HttpPost]
        public async Task<Resultado> SendRecetaElectronicaAsync(Models.RecetaElectronicaDTO recetaElectronica)
        {
            using DBContext _dbContextMgr = new DBContext();
            using DBContext _dbContextData = new DBContext();

            // Both contexts are created only for this call and are disposed when the method
            // returns.
            IEnumerable<object> medicaments = new MedicamentServices(_dbContextMgr, _dbContextData).GetByActForPrescription(recetaElectronica.actID);

            return await recetaElectronicaServices.SendRecetaAsync(recetaElectronica, medicaments);
        }

        /// <summary>
        /// Envia una receta electronica haciendo uso de CBC token + GAteway CKS
        /// </summary>
        /// <channel>Api Key de FrontPrestadoresWeb</channel>
        [HttpPost]
        public async Task<Resultado> SendRecetaElectronicaAPI(Models.RecetaElectronica.RecetaElectronicaDTO recetaElectronica)
        {
            var parentAct = new ActRepository(dbContext).Get(recetaElectronica.ActID);

            var assesmentDiabetes = parentAct.XMLData?.XPathSelectElement("/ACT/ASSESMENT/AssesmentDiabetes")?.Value;

            if (!string.IsNullOrEmpty(assesmentDiabetes))
            {
                // Only the exact string "true" sets EsDiabeticos. Any other value leaves the
                // received flag as it was, and it is never set to false here.
                if(assesmentDiabetes == "true")
                    recetaElectronica.EsDiabeticos = true;
            }

            return await recetaElectronicaServices.SendRecetaAPI(recetaElectronica);
        }

        /// <summary>
        /// Envía una Receta a los emails del paciente y a Kredential y muestra las boletas de descuentos en caso de tenerlas.
        /// </summary>
        ///
        /// Además de enviarles el PDF a los emails de paciente y prescriptor se estaría comunicando con Kredential pasando de argumentos el
        /// email del paciente y la lista de medicamentos con los que se validará los descuentos.
        [HttpPost]
        public Resultado SendPrescriptionToPatient([FromUri] string actID, [FromUri] IEnumerable<string> fileNames, [FromUri] IEnumerable<string> medicamentos, [FromUri] string email = null)
        {
            var res = new Resultado();
            res.setOK();

            var emailConfig = AppConfig.Instance.WebfeelSettings.EmailSettings.EmailSenderConfig;


            string webfeel_pdfPath = ConfigurationManager.AppSettings["PDFPath"];
            if (string.IsNullOrWhiteSpace(webfeel_pdfPath))
            {
                throw new BusinessException("El directorio de creacion de PDFs no se encuentra configurado");
            }

            try
            {
                orderServices.SendRecetaMail(actID, fileNames, email, webfeel_pdfPath, medicamentos, emailConfig);
            }
            catch (Exception ex)
            {
                // As in SendOrderByMail, a failure here still returns OK, with the message
                // attached as a warning.
                res.setOKConAvisos(ex.Message);
            }

            return res;
        }


        /// <summary>
        /// Api Key de frontal-web
        /// </summary>
        [HttpPost]
        public async Task<Resultado> SendPrescriptionToPatientV2(SendMailDTO sendMail)
        {
            var res = new Resultado();

            try
            {
                res = await recetaElectronicaServices.SendMailAsync(sendMail.ActID, sendMail.FileNames, sendMail.Email, sendMail.SedeERID, sendMail.Medicamentos);
            }
            catch (Exception ex)
            {
                // Unlike SendPrescriptionToPatient, a failure here is reported as an error rather
                // than as OK with warnings.
                res.setError(ex.Message);
            }

            return res;
        }

        #region checkOrder - GET

        /// <summary>
        /// Retorna los datos de participación de la orden indicada
        /// </summary>
        /// <param name="actID">Ídentificador de Act de la Orden</param>
        /// <param name="fromExternal"></param>
        /// <returns></returns>
        [AllowAnonymous]
        [HttpGet]
        public OrderParticipationDTO GetOrderParticipationData(string actID, bool fromExternal = false, bool skipValidation = false)
        {
            try
            {
                // The relation type is always Modelo.
                return orderServices.GetOrderParticipationData(actID, (int)ActesRelationType.Modelo, fromExternal, skipValidation);
            }
            catch (Exception ex)
            {

                // Any exception, whatever its type, is rethrown as a BusinessException that keeps
                // only the message.
                throw new BusinessException(ex.Message);
            }


        }

        /// <summary>
        /// Retorna la cantidad de días con la cual una orden caducará
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public int GetConfiguratedExpirationDate()
        {
            // If the setting is absent, 30 days is returned. A value that is not an integer throws
            // FormatException.
            return Convert.ToInt32(ConfigurationManager.AppSettings["ActExpirationDateInDays"] ?? "30");

        }

        [HttpGet]
        public IEnumerable<Order> GetOrderHistory(string actID, [FromUri] List<OrderType> tiposOrdenes)
        {
            return orderServices.GetOrderHistory(actID, tiposOrdenes);
        }



        #endregion

        /// <summary>
        /// Retorna los analisis disponibles en la bd.
        /// </summary>
        /// <returns>IEnumerable<Analisis></returns>
        [HttpGet]
        [AllowAnonymous]
        public async Task<IEnumerable<Analisis>> GetAnalisis()
        {
            return await orderServices.GetAllAnalisis();
        }
    }


}
