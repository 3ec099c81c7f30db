// Stand-in for HLServer's authorisation service (HLServer.RemoteAddress + "autorizaciones"), used by the tests and the local start.
// POST /hlserver/autorizaciones takes an XML <Solicitud Operacion="Elegibilidad|Autorizacion|Anulacion"> and answers a <Respuesta>
// decided from data/hlserver-coberturas.json and what it receives: the coverage (<Cobertura>, HLServer's code) must be in the
// table, the affiliate number must match its pattern and not be one of its "bajas"; each practice is authorised up to the
// coverage's limit for its code ("*" for the others, 0 = not covered), so a request for more gets a partial authorisation.
// Every authorisation gets a new control code, which can be cancelled once; the codes are kept in the data folder, so that
// they stay unique across restarts.
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

public static class HLServerAutorizacion
{
    static readonly Dictionary<string, bool> anuladas = new();   // control code -> cancelled
    static string guardadas;

    public static void Map(WebApplication app)
    {
        var coberturas = Stub.DataJson("hlserver-coberturas.json")["coberturas"].AsArray();
        guardadas = Path.Combine(Stub.DataDir, "hlserver-autorizaciones.json");
        if (File.Exists(guardadas)) foreach (var a in JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(guardadas))) anuladas[a.Key] = a.Value;
        app.MapPost("/hlserver/autorizaciones", (HttpContext c) =>
        {
            XElement s;
            try { s = XDocument.Parse(c.BodyText()).Root; }
            catch (System.Xml.XmlException e) { return Results.BadRequest(e.Message); }
            string op = (string)s.Attribute("Operacion");
            var r = new XElement("Respuesta", new XAttribute("Operacion", op ?? ""));
            lock (anuladas)
            {
                if (op == "Anulacion") Anular((string)s.Element("CodigoControl"), r);
                else if (op == "Elegibilidad" || op == "Autorizacion") Evaluar(s, op == "Autorizacion", coberturas, r);
                else return Results.BadRequest("Operacion desconocida: " + op);
            }
            return Results.Text(r.ToString(), "application/xml");
        });
    }

    static void Evaluar(XElement s, bool autorizar, System.Text.Json.Nodes.JsonArray coberturas, XElement r)
    {
        var cobertura = coberturas.FirstOrDefault(x => (string)x["codigo"] == (string)s.Element("Cobertura"));
        string afiliado = (string)s.Element("Afiliado") ?? "";
        string rechazo = cobertura == null ? "Cobertura sin convenio con HLServer"
            : !Regex.IsMatch(afiliado, (string)cobertura["afiliado"]) ? "Afiliado inexistente"
            : cobertura["bajas"].AsArray().Any(b => (string)b == afiliado) ? "Afiliado dado de baja" : null;
        r.Add(new XElement("Elegible", rechazo == null), new XElement("CondicionIVA", (string)cobertura?["condicionIVA"]));
        if (rechazo != null || !autorizar)
        {
            r.Add(new XElement("Autorizada", false), new XElement("Codigo", rechazo == null ? "B" : "M"), new XElement("Mensaje", rechazo ?? "Afiliado habilitado"));
            return;
        }
        string control = "HL" + DateTime.Now.ToString("yyMMdd") + (anuladas.Count + 1).ToString("D5");
        var practicas = s.Element("Practicas")?.Elements("Practica").Select(p =>
        {
            int pedida = (int)p.Attribute("Cantidad");
            var limites = cobertura["practicas"];
            int autorizada = Math.Min(pedida, (int?)limites[(string)p.Attribute("Codigo")] ?? (int?)limites["*"] ?? 0);
            return new XElement("Practica", new XAttribute("SetID", (string)p.Attribute("SetID")), new XAttribute("Codigo", (string)p.Attribute("Codigo")),
                new XAttribute("Cantidad", pedida), new XAttribute("Autorizada", autorizada), new XAttribute("Respuesta", autorizada > 0 ? "B" : "M"),
                new XAttribute("Mensaje", autorizada == 0 ? "Práctica no cubierta" : autorizada < pedida ? $"Autorización parcial: {autorizada} de {pedida}" : "Autorizada"),
                autorizada > 0 ? new XAttribute("IdControlFinanciador", control + "-" + (string)p.Attribute("SetID")) : null);
        }).ToList() ?? new List<XElement>();
        bool alguna = practicas.Any(p => (int)p.Attribute("Autorizada") > 0);
        bool todas = practicas.All(p => (int)p.Attribute("Autorizada") == (int)p.Attribute("Cantidad"));
        if (alguna) Guardar(control, false);
        r.Add(new XElement("Autorizada", alguna), alguna ? new XElement("CodigoControl", control) : null, new XElement("Codigo", alguna ? "B" : "M"),
            new XElement("Mensaje", !alguna ? "Ninguna práctica autorizada" : todas ? "Autorizada" : "Autorización parcial"), new XElement("Practicas", practicas));
    }

    static void Anular(string codigo, XElement r)
    {
        string error = codigo == null || !anuladas.TryGetValue(codigo, out bool anulada) ? "No existe la autorización " + codigo
            : anulada ? "La autorización " + codigo + " ya fue anulada" : null;
        if (error == null) Guardar(codigo, true);
        r.Add(new XElement("Anulada", error == null), error == null ? new XElement("CodigoControl", "AN" + codigo) : null,
            new XElement("Mensaje", error ?? "Autorización anulada"));
    }

    static void Guardar(string codigo, bool anulada)
    {
        anuladas[codigo] = anulada;
        File.WriteAllText(guardadas, JsonSerializer.Serialize(anuladas));
    }
}
