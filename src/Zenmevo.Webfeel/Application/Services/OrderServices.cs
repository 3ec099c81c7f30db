using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Zenmevo.Webfeel.Application.Messaging;
using Zenmevo.Webfeel.Application.Repositories;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos.Orders;

namespace Zenmevo.Webfeel.Application.Services
{
    /// <summary>
    /// Las órdenes médicas (órdenes, laboratorio, derivaciones, recetas, indicaciones). Cada una es un acto de tipo OrderType
    /// con la orden en su XMLData (&lt;ORDEN&gt; con NroOrden, PDFPath y la orden en JSON), el paciente y el profesional como
    /// participantes y el acto de la consulta como acto relacionado (ActesRelationType.Modelo).
    /// </summary>
    public class OrderServices : RepositoryBase
    {
        public OrderServices(DBContext dbContext) : base(dbContext) { }

        private WebfeelRepository Repo => new WebfeelRepository(dbContext);

        public static long GetTime() => DateTime.Now.Ticks;

        /// <summary>El dígito verificador EAN-13 de los 12 primeros dígitos del código.</summary>
        public static int GenerateEAN13Code(string code)
        {
            int suma = code.Take(12).Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum();
            return (10 - suma % 10) % 10;
        }

        /// <summary>El HTML de la orden: la plantilla (bodyTextFile, o la de OrdenPdfTemplate, relativa a la carpeta del programa)
        /// con los {{campos}} de la orden reemplazados.</summary>
        public string GenerateBodyPDF(Order order, string bodyTextFile, string sedeId)
        {
            var template = File.ReadAllText(AppPath(bodyTextFile ?? ConfigurationManager.AppSettings["OrdenPdfTemplate"]));
            CompletarDatos(order);
            var sede = int.TryParse(sedeId, out int s) ? Repo.Sedes.Get(s) : null;
            string titulo, detalle;
            switch (order)
            {
                case GenericOrder o: titulo = "Orden"; detalle = Lista(o.Practicas.Select(p => p.Name)); break;
                case OrderLaboratorio o: titulo = "Orden de laboratorio"; detalle = Lista(o.Analisis.Select(a => a.Descripcion ?? a.Codigo)); break;
                case Derivacion o: titulo = "Derivación"; detalle = Lista(new[] { o.AgendableDerivado?.FullName, o.Motivo }); break;
                case Receta o: titulo = "Receta"; detalle = Lista(o.Medicamentos.Select(Medicamento)); break;
                case Indicacion o: titulo = "Indicación"; detalle = Lista(o.Medicamentos.Select(m => Medicamento(m) + " " + m.Indications)); break;
                default: throw new NotSupportedException();
            }
            return Completar(template, new Dictionary<string, string>
            {
                ["Titulo"] = titulo, ["NroOrden"] = order.NroOrden, ["Fecha"] = DateTime.Now.ToString("dd/MM/yyyy"),
                ["Paciente"] = order.Paciente?.FullName, ["Documento"] = order.Paciente?.Documentos?.FirstOrDefault()?.Value,
                ["Profesional"] = order.Agendable?.FullName, ["Matricula"] = order.Agendable?.MatriculaNro,
                ["Sede"] = sede?.Description, ["Detalle"] = detalle, ["Observacion"] = order.Observacion,
                ["Barcode"] = (order as Receta)?.Barcode64 == null ? "" : "<img src=\"" + ((Receta)order).Barcode64 + "\" />"
            }, true);
        }

        private static string Medicamento(Models.DTO.MedicationIndication m) => m.Quantity + " x " + m.TradeName + " (" + m.GenericName + ")";

        private static string Lista(IEnumerable<string> items) =>
            string.Concat(items.Where(i => !string.IsNullOrWhiteSpace(i)).Select(i => "<p>" + WebUtility.HtmlEncode(i) + "</p>"));

        private static string AppPath(string file) => Path.IsPathRooted(file) ? file : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        private static string Completar(string template, Dictionary<string, string> campos, bool html) =>
            campos.Aggregate(template, (t, c) => t.Replace("{{" + c.Key + "}}", html && c.Key != "Detalle" && c.Key != "Barcode" ? WebUtility.HtmlEncode(c.Value ?? "") : c.Value ?? ""));

        private void CompletarDatos(Order order)
        {
            if (order.Paciente == null && order.PacienteID != 0) order.Paciente = Repo.Patients.GetConDatosPers(order.PacienteID);
            if (order.Agendable == null && order.AgendableID != 0) order.Agendable = Repo.Agendables.Get(order.AgendableID, true);
        }

        /// <summary>Guarda la orden como acto; devuelve su ActID.</summary>
        public string CrearOrderAct(Order order, int orderActType, string parentActID)
        {
            var act = new Act
            {
                ActID = Guid.NewGuid().ToString(), ActTypeID = orderActType, ActMood = ActMoodType.EventOccurrence, ActDateFrom = DateTime.Now,
                CreationDT = DateTime.Now, LastUpdateDT = DateTime.Now,
                XMLData = new XDocument(new XElement("ORDEN", new XElement("NroOrden", order.NroOrden), new XElement("PDFPath", order.PDFPath),
                    new XElement("Datos", JsonConvert.SerializeObject(order, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })))),
                Participation = new List<Participation>
                {
                    new Participation { EntRoleID = order.PacienteID, ParticipationType = (int)ParticipacionTipo.Paciente },
                    new Participation { EntRoleID = order.AgendableID, ParticipationType = (int)ParticipacionTipo.EmisorConsulta }
                }
            };
            InTransaction(() =>
            {
                Repo.Acts.Insert(act);
                if (!string.IsNullOrEmpty(parentActID)) Repo.Acts.Relate(act.ActID, parentActID, (int)ActesRelationType.Modelo);
            });
            return act.ActID;
        }

        public Order GetOrder(string actID) => ToOrder(Repo.Acts.Get(actID)) ?? throw new BusinessException("La orden no existe");

        private static Order ToOrder(Act act)
        {
            if (act?.XMLData?.Root?.Name != "ORDEN") return null;
            var tipo = TipoDe((OrderType)act.ActTypeID);
            var order = (Order)JsonConvert.DeserializeObject(act.XMLData.Root.Element("Datos")?.Value ?? "{}", tipo);
            order.ActID = act.ActID;
            order.Fecha = act.CreationDT;
            return order;
        }

        private static Type TipoDe(OrderType tipo)
        {
            switch (tipo)
            {
                case OrderType.OrdenGenerica: return typeof(GenericOrder);
                case OrderType.OrdenLaboratorio: return typeof(OrderLaboratorio);
                case OrderType.Derivacion: return typeof(Derivacion);
                case OrderType.Receta: return typeof(Receta);
                case OrderType.Indicacion: return typeof(Indicacion);
                default: return typeof(Order);
            }
        }

        public string GetPDFPath(string actID) => GetOrder(actID).PDFPath;

        /// <summary>Borra el acto de la orden y su PDF de la carpeta pdfPath.</summary>
        public Task DeleteOrder(string actID, string pdfPath)
        {
            var order = GetOrder(actID);
            Repo.Acts.Delete(actID);
            var file = Path.Combine(pdfPath, order.PDFPath ?? "");
            if (order.PDFPath != null && File.Exists(file)) File.Delete(file);
            return Task.CompletedTask;
        }

        /// <summary>Las órdenes de esos tipos (todos, sin tipos) del paciente del acto, de la más nueva a la más vieja.</summary>
        public IEnumerable<Order> GetOrderHistory(string actID, List<OrderType> tiposOrdenes)
        {
            var tipos = (tiposOrdenes?.Count > 0 ? tiposOrdenes : Enum.GetValues(typeof(OrderType)).Cast<OrderType>()).Select(t => (int)t).ToList();
            var ids = Query<string>(@"SELECT a.ActID FROM Act a JOIN Participation p ON p.ActID = a.ActID AND p.ParticipationType = @tipo
 WHERE a.ActTypeID IN @tipos AND p.EntRoleID IN (SELECT EntRoleID FROM Participation WHERE ActID = @actID AND ParticipationType = @tipo)
 ORDER BY a.CreationDT DESC", new { actID, tipos, tipo = (int)ParticipacionTipo.Paciente });
            return ids.Select(id => ToOrder(Repo.Acts.Get(id))).Where(o => o != null).ToList();
        }

        public Task<IEnumerable<Analisis>> GetAllAnalisis() =>
            Task.FromResult<IEnumerable<Analisis>>(Query<Analisis>("SELECT ID, Codigo, Descripcion FROM Analisis ORDER BY Descripcion"));

        /// <summary>
        /// Los datos públicos de la orden (actID, o su número de orden si fromExternal) y su vencimiento: ActExpirationDateInDays
        /// días (30 si no está configurado) desde su creación. Salvo skipValidation, una orden vencida es un error.
        /// </summary>
        public OrderParticipationDTO GetOrderParticipationData(string actID, int relationType, bool fromExternal, bool skipValidation)
        {
            if (fromExternal)
                actID = Query<string>("SELECT ActID FROM Act WHERE " + XmlValue("XMLData", "/ORDEN/NroOrden") + " = @actID", new { actID }).FirstOrDefault();
            var order = GetOrder(actID);
            CompletarDatos(order);
            var dias = Convert.ToInt32(ConfigurationManager.AppSettings["ActExpirationDateInDays"] ?? "30");
            var fecha = order.Fecha ?? DateTime.Now;
            var dto = new OrderParticipationDTO
            {
                ActID = actID, NroOrden = order.NroOrden, OrderType = (OrderType)Repo.Acts.Get(actID).ActTypeID, Fecha = fecha,
                FechaVencimiento = fecha.AddDays(dias), Vigente = DateTime.Now <= fecha.AddDays(dias),
                ParentActID = Repo.Acts.GetRelated(actID, relationType).FirstOrDefault(),
                Paciente = order.Paciente?.FullName, Documento = order.Paciente?.Documentos?.FirstOrDefault()?.Value,
                Profesional = order.Agendable?.FullName, Matricula = order.Agendable?.MatriculaNro
            };
            if (!dto.Vigente && !skipValidation) throw new BusinessException("La orden está vencida desde el " + dto.FechaVencimiento.ToString("dd/MM/yyyy"));
            return dto;
        }

        /// <summary>
        /// Manda el PDF de la orden por mail: a mailTo si está configurado (destinatario forzado), si no a email o al mail del
        /// paciente; el cuerpo es la plantilla emailBodyPath con los {{campos}} de la orden.
        /// </summary>
        public void SendOrderByMail(string actID, string email, string nombreSistemaExterno, string from, string fullPDFPath,
            EmailSenderConfig emailConfig, string mailTo, string emailBodyPath, List<Service> practicas, string sedeId)
        {
            var order = GetOrder(actID);
            CompletarDatos(order);
            var destino = !string.IsNullOrWhiteSpace(mailTo) ? mailTo : email ?? order.Paciente?.Email;
            if (string.IsNullOrWhiteSpace(destino)) throw new BusinessException("El paciente no tiene un email al que enviar la orden");
            var sede = int.TryParse(sedeId, out int s) ? Repo.Sedes.Get(s) : null;
            var body = Completar(File.ReadAllText(AppPath(emailBodyPath)), new Dictionary<string, string>
            {
                ["Paciente"] = order.Paciente?.FullName, ["NroOrden"] = order.NroOrden, ["Profesional"] = order.Agendable?.FullName,
                ["Sede"] = sede?.Description, ["Sistema"] = nombreSistemaExterno, ["Detalle"] = Lista(practicas?.Select(p => p.Name) ?? new string[0])
            }, true);
            EmailSender.SendAsync(emailConfig, from, destino, "Orden " + order.NroOrden, body, new[] { fullPDFPath }).GetAwaiter().GetResult();
        }

        /// <summary>Manda al paciente (email, o su mail) los PDF fileNames de la carpeta pdfPath con la lista de medicamentos.</summary>
        public void SendRecetaMail(string actID, IEnumerable<string> fileNames, string email, string pdfPath, IEnumerable<string> medicamentos, EmailSenderConfig emailConfig)
        {
            var order = GetOrder(actID);
            CompletarDatos(order);
            var destino = email ?? order.Paciente?.Email;
            if (string.IsNullOrWhiteSpace(destino)) throw new BusinessException("El paciente no tiene un email al que enviar la receta");
            var body = "<p>" + WebUtility.HtmlEncode(order.Agendable?.FullName) + " le envía su receta " + order.NroOrden + ".</p>" + Lista(medicamentos ?? new string[0]);
            EmailSender.SendAsync(emailConfig, AppConfig.Instance.WebfeelSettings.EmailSettings.Remitente, destino, "Receta " + order.NroOrden, body,
                (fileNames ?? new string[0]).Select(f => Path.Combine(pdfPath, Path.GetFileName(f)))).GetAwaiter().GetResult();
        }

        /// <summary>El profesional y el paciente de la orden, el mail del paciente, su cobertura, plan y número de afiliado, y la
        /// matrícula con la que firma en esa localidad (nacional en CABA, provincial en las demás).</summary>
        public (Agendable agendable, Paciente paciente, string email, string obraSocial, string plan, string nroAfiliado, string matricula) GetOrderData(string actID, string localidad)
        {
            var order = GetOrder(actID);
            CompletarDatos(order);
            var paciente = order.Paciente;
            var cob = paciente?.Coberturas?.FirstOrDefault();
            var agendable = order.Agendable;
            var matricula = localidad == "CABA" ? agendable?.MatriculaNacionalNro : agendable?.MatriculaProvincialNro;
            return (agendable, paciente, paciente?.Email, cob?.Financiador?.Description ?? order.PacienteExterno?.ObraSocial,
                cob?.Plan?.Description ?? order.PacienteExterno?.Plan, cob?.NroAfiliado ?? order.PacienteExterno?.NroAfiliado, matricula ?? agendable?.MatriculaNro);
        }
    }
}

namespace Zenmevo.Webfeel.Application.Repositories
{
    public partial class ActRepository
    {
        /// <summary>Los actos de tipo actTypeID relacionados con el acto (relationTypeID) en que participa un rol como participationType.</summary>
        public IEnumerable<Act> GetRelatedWithParticipation(string actID, int relationTypeID, int participationType, int actTypeID) =>
            Query<string>(@"SELECT a.ActID FROM Act a JOIN ActRelation r ON r.ActID = a.ActID AND r.RelatedActID = @actID AND r.RelationTypeID = @relationTypeID
 WHERE a.ActTypeID = @actTypeID AND EXISTS (SELECT 1 FROM Participation p WHERE p.ActID = a.ActID AND p.ParticipationType = @participationType)",
                new { actID, relationTypeID, participationType, actTypeID }).Select(id => Get(id)).ToList();
    }

    public partial class AgendablesRepository
    {
        public Agendable Get(string entityID, Roles role, bool withStampData)
        {
            var agendable = Get(entityID, role);
            if (agendable != null && !withStampData) agendable.StampSignature = agendable.StampName = agendable.StampTitle = null;
            return agendable;
        }
    }
}
