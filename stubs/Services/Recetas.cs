// Stand-in for the e-prescription API (CKS) behind RecetaElectronicaAPI, used by the tests and the local start:
// POST /recetas/Token {Key,Secret} → {Key,Token,Expires} (401 without both); with "Authorization: Bearer <that token>":
// /recetas/Prescription/GenerarRecetaPDF and /GenerarIndicacionPDF → {NroOrden, Base64} (a one-page PDF written from the
// request's patient, prescriber and medicines), /Prescription/RegistrarReceta → {success,mensaje,estado}, and
// /Prescription/SendPrescriptionToPatient → 200 (400 without PacienteEmail); /recetas/Osde/RegistrarReceta (no auth)
// → {type,title,status,traceId}, status "400" without Medications. GET /_received?host=recetas reads them back.
using System.Text;
using System.Text.Json.Nodes;

public static class Recetas
{
    static long n = 100000;

    static string TokenOf(string key) => Convert.ToBase64String(Encoding.UTF8.GetBytes("cks:" + key));

    static bool Autorizado(HttpContext c) =>
        c.Request.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") && Encoding.UTF8.GetString(Convert.FromBase64String(a[7..])).StartsWith("cks:");

    public static void Map(WebApplication app)
    {
        app.MapPost("/recetas/Token", (HttpContext c) =>
        {
            var b = c.BodyJson();
            string key = (string)b?["Key"], secret = (string)b?["Secret"];
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(secret)) return Results.Json(new { error = "invalid credentials" }, statusCode: 401);
            return Results.Json(new { Key = key, Token = TokenOf(key), Expires = DateTime.Now.AddHours(1) });
        });
        app.MapPost("/recetas/Prescription/{accion}", (HttpContext c, string accion) =>
        {
            if (!Autorizado(c)) return Results.Json(new { error = "unauthorized" }, statusCode: 401);
            var b = c.BodyJson();
            switch (accion)
            {
                case "GenerarRecetaPDF":
                case "GenerarIndicacionPDF":
                    var nro = "9300" + Interlocked.Increment(ref n).ToString("D8");
                    var lines = new List<string> { (accion == "GenerarRecetaPDF" ? "Receta " : "Indicacion ") + nro,
                        "Paciente: " + b?["Paciente"]?["Name"] + " " + b?["Paciente"]?["SurNames"] + " DNI " + b?["Paciente"]?["DNI"],
                        "Prestador: " + b?["Prestador"]?["FullName"] + " Mat. " + b?["Prestador"]?["MatriculaNro"], "Sede: " + b?["Sede"]?["Nombre"] };
                    lines.AddRange((b?["Medicamentos"] as JsonArray ?? new JsonArray()).Select(m => m?["Quantity"] + " x " + m?["TradeName"] + " " + m?["GenericName"] + " " + m?["Indications"]));
                    lines.Add("Observacion: " + b?["Observacion"]);
                    return Results.Json(new { NroOrden = nro, Base64 = Convert.ToBase64String(Pdf(lines)) });
                case "RegistrarReceta":
                    bool ok = (b?["Medications"] as JsonArray)?.Count > 0 && b?["Patient"] != null;
                    return Results.Json(new { success = ok, mensaje = ok ? "Receta " + b["NumeroReceta"] + " registrada" : "Faltan paciente o medicamentos", estado = ok ? 0 : 2 });
                case "SendPrescriptionToPatient":
                    return string.IsNullOrEmpty((string)b?["PacienteEmail"]) ? Results.Json(new { error = "PacienteEmail" }, statusCode: 400) : Results.Json(new { enviado = (string)b["PacienteEmail"] });
            }
            return Results.NotFound();
        });
        app.MapPost("/recetas/Osde/RegistrarReceta", (HttpContext c) =>
        {
            var b = c.BodyJson();
            bool ok = (b?["Medications"] as JsonArray)?.Count > 0;
            return Results.Json(new { type = "receta", title = ok ? "Receta registrada" : "Receta sin medicamentos", status = ok ? "200" : "400", traceId = Guid.NewGuid().ToString() });
        });
    }

    // A one-page PDF with one line of Helvetica text per entry.
    static byte[] Pdf(List<string> lines)
    {
        string Esc(string s) => new string((s ?? "").Select(ch => ch < 128 ? ch : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var text = "BT /F1 11 Tf 50 800 Td 14 TL " + string.Concat(lines.Select(l => "(" + Esc(l) + ") ' ")) + "ET";
        var objs = new[] { "<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>", $"<< /Length {text.Length} >>\nstream\n{text}\nendstream" };
        var sb = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objs.Length; i++) { offsets.Add(sb.Length); sb.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = sb.Length;
        sb.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) sb.Append($"{o:D10} 00000 n \n");
        sb.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }
}
