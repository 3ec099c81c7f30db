// Stand-in for the SMS gateway behind SmsServiceUrl, used by the tests and the local start:
// POST /sms/enviar {telefone, mensagem} accepts a phone of 10 to 13 digits and a text of 1 to 160 characters and answers
// {id, status}; anything else is refused with 400 {erro}. What it was sent is read back with GET /_received?host=sms.
public static class Sms
{
    static int n;

    public static void Map(WebApplication app)
    {
        app.MapPost("/sms/enviar", (HttpContext c) =>
        {
            var body = c.BodyJson();
            string tel = (string)body?["telefone"], msg = (string)body?["mensagem"];
            if (tel == null || tel.Length < 10 || tel.Length > 13 || !tel.All(char.IsDigit))
                return Results.Json(new { erro = "telefone inválido" }, statusCode: 400);
            if (string.IsNullOrEmpty(msg) || msg.Length > 160)
                return Results.Json(new { erro = "mensagem vazia ou maior que 160 caracteres" }, statusCode: 400);
            return Results.Json(new { id = Interlocked.Increment(ref n), status = "enviado" });
        });
    }
}
