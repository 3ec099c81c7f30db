// Stand-in for the SMTP server (WebUserActivation.EmailConfig) used by the tests and the local start: plain SMTP on
// 127.0.0.1 (no TLS, any AUTH LOGIN/PLAIN accepted). Each message is written to <data>/mail/NNNN.eml and kept decoded
// (subject from encoded-words, text/plain and text/html parts from quoted-printable/base64) for GET /_mail[?to=].
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

public record Mailed(string From, List<string> To, string Subject, string Text, string Html);

public static class Mail
{
    static readonly List<Mailed> box = new();
    static readonly Encoding Raw = Encoding.Latin1;   // one char per byte on the wire
    static string dir;
    static int n;

    public static void Map(WebApplication app)
    {
        app.MapGet("/_mail", (string to) =>
        {
            lock (box) return box.Where(m => to == null || m.To.Contains(to, StringComparer.OrdinalIgnoreCase)).ToList();
        });
    }

    public static void Start(int port)
    {
        dir = Directory.CreateDirectory(Path.Combine(Stub.DataDir, "mail")).FullName;
        n = Directory.GetFiles(dir, "*.eml").Length;
        var l = new TcpListener(IPAddress.Loopback, port);
        l.Start();
        _ = Task.Run(async () => { while (true) { var c = await l.AcceptTcpClientAsync(); _ = Task.Run(() => Session(c)); } });
    }

    static async Task Session(TcpClient client)
    {
        using var _ = client;
        var s = client.GetStream();
        var r = new StreamReader(s, Raw);
        var w = new StreamWriter(s, Raw) { NewLine = "\r\n", AutoFlush = true };
        Task Say(string t) => w.WriteLineAsync(t);
        string from = null;
        var to = new List<string>();
        try
        {
            await Say("220 127.0.0.1 ESMTP stand-in");
            for (string line; (line = await r.ReadLineAsync()) != null;)
            {
                var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (a.Length == 0 ? "" : a[0].ToUpperInvariant())
                {
                    // EHLO offers only AUTH, with no SIZE, 8BITMIME or STARTTLS extension, so
                    // nothing beyond AUTH is negotiated.
                    case "EHLO": await Say("250-127.0.0.1\r\n250 AUTH LOGIN PLAIN"); break;
                    case "HELO": await Say("250 127.0.0.1"); break;
                    // Credentials are read and thrown away, and every AUTH ends with 235, whether
                    // LOGIN with or without an initial user name, PLAIN, or any other mechanism
                    // name. A real server checks the credentials and answers 535 on a bad login.
                    case "AUTH":
                        var login = a.Length > 1 && a[1].Equals("LOGIN", StringComparison.OrdinalIgnoreCase);
                        if (login && a.Length < 3) { await Say("334 VXNlcm5hbWU6"); await r.ReadLineAsync(); }
                        if (login) { await Say("334 UGFzc3dvcmQ6"); await r.ReadLineAsync(); }
                        else if (a.Length < 3) { await Say("334 "); await r.ReadLineAsync(); }
                        await Say("235 2.7.0 Authentication successful"); break;
                    case "MAIL": from = Addr(line); to.Clear(); await Say("250 OK"); break;
                    // Addresses are taken without any check of their form or of command order, so
                    // RCPT before MAIL, or DATA with no recipient, is still accepted and stored. A
                    // standard SMTP server answers 503 to such out-of-order commands.
                    case "RCPT": to.Add(Addr(line)); await Say("250 OK"); break;
                    case "DATA":
                        await Say("354 End data with <CR><LF>.<CR><LF>");
                        var sb = new StringBuilder();
                        for (string d; (d = await r.ReadLineAsync()) != null && d != ".";)
                            sb.Append(d.StartsWith('.') ? d[1..] : d).Append("\r\n");
                        // Nothing limits the message size, and a message with no recipients is
                        // still written to disk and listed with an empty To.
                        Keep(from, to.ToList(), sb.ToString());
                        from = null; to.Clear();
                        await Say("250 OK queued"); break;
                    case "RSET": from = null; to.Clear(); await Say("250 OK"); break;
                    case "NOOP": await Say("250 OK"); break;
                    case "QUIT": await Say("221 Bye"); return;
                    default: await Say("502 Command not implemented"); break;
                }
            }
        }
        catch (IOException) { }
    }

    static string Addr(string line)
    {
        var m = Regex.Match(line, "<([^>]*)>");
        return m.Success ? m.Groups[1].Value : line[(line.IndexOf(':') + 1)..].Trim();
    }

    static void Keep(string from, List<string> to, string raw)
    {
        File.WriteAllBytes(Path.Combine(dir, $"{Interlocked.Increment(ref n):D4}.eml"), Raw.GetBytes(raw));
        var (h, body) = Split(raw);
        var found = new string[2];   // text/plain, text/html
        Walk(h, body, found);
        lock (box) box.Add(new Mailed(from, to, Words(Eight(Header(h, "Subject") ?? "")), found[0], found[1]));
    }

    static (string, string) Split(string part)
    {
        if (part.StartsWith("\r\n")) return ("", part[2..]);
        var i = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var h = i < 0 ? part : part[..i];
        return (Regex.Replace(h, @"\r\n(?=[ \t])", ""), i < 0 ? "" : part[(i + 4)..]);
    }

    static string Find(string s, string re) =>
        Regex.Match(s, re, RegexOptions.Multiline | RegexOptions.IgnoreCase) is { Success: true } m ? m.Groups[1].Value.Trim() : null;
    static string Header(string h, string name) => Find(h, $@"^{name}:[ \t]*([^\r\n]*)");
    static string Param(string v, string name) => Find(v, $@"{name}\s*=\s*""?([^"";]+)""?");
    static bool Starts(string s, string p) => s.StartsWith(p, StringComparison.OrdinalIgnoreCase);

    // Keeps the first text/plain and text/html parts; multiparts are walked, attachments skipped.
    static void Walk(string h, string body, string[] found)
    {
        var ct = Header(h, "Content-Type") ?? "text/plain";
        if (Starts(ct, "multipart/"))
        {
            foreach (var part in body.Split("--" + Param(ct, "boundary")).Skip(1))
            {
                if (part.StartsWith("--")) break;
                var p = part.StartsWith("\r\n") ? part[2..] : part;
                var (ph, pb) = Split(p.EndsWith("\r\n") ? p[..^2] : p);
                Walk(ph, pb, found);
            }
            return;
        }
        if (Starts(Header(h, "Content-Disposition") ?? "", "attachment")) return;
        var i = Starts(ct, "text/html") ? 1 : Starts(ct, "text/plain") ? 0 : -1;
        if (i < 0 || found[i] != null) return;
        var bytes = (Header(h, "Content-Transfer-Encoding") ?? "").ToLowerInvariant() switch
        {
            "base64" => Convert.FromBase64String(Regex.Replace(body, @"\s", "")),
            "quoted-printable" => QP(body, false),
            _ => Raw.GetBytes(body),
        };
        found[i] = Enc(Param(ct, "charset")).GetString(bytes).TrimEnd('\r', '\n');
    }

    static Encoding Enc(string charset)
    {
        try { return charset == null || Starts(charset, "us-ascii") ? Encoding.UTF8 : Encoding.GetEncoding(charset); }
        catch { return Encoding.UTF8; }
    }

    // Raw 8-bit header text is taken as UTF-8.
    static string Eight(string s) => s.Any(c => c > 127) ? Encoding.UTF8.GetString(Raw.GetBytes(s)) : s;

    static byte[] QP(string s, bool q)
    {
        var o = new List<byte>();
        for (var i = 0; i < s.Length; i++)
        {
            var x = s[i] == '=' && i + 2 < s.Length ? s.Substring(i + 1, 2) : "";
            if (x == "\r\n") i += 2;                                                      // soft line break
            else if (x.Length == 2 && x.All(Uri.IsHexDigit)) { o.Add(Convert.ToByte(x, 16)); i += 2; }
            else o.Add(q && s[i] == '_' ? (byte)' ' : (byte)s[i]);
        }
        return o.ToArray();
    }

    // RFC 2047 encoded-words; adjacent words of one charset are joined before decoding (split multibyte chars).
    static string Words(string s)
    {
        var sb = new StringBuilder();
        var buf = new List<byte>();
        string cs = null;
        var last = 0;
        void Flush() { if (cs != null) sb.Append(Enc(cs).GetString(buf.ToArray())); buf.Clear(); cs = null; }
        foreach (Match m in Regex.Matches(s, @"=\?([^?*]+)(?:\*[^?]*)?\?([BbQq])\?([^?]*)\?="))
        {
            var gap = s[last..m.Index];
            var adjacent = cs != null && gap.Trim().Length == 0;
            if (!adjacent || !cs.Equals(m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)) { Flush(); if (!adjacent) sb.Append(gap); }
            cs = m.Groups[1].Value;
            buf.AddRange(m.Groups[2].Value is "B" or "b" ? Convert.FromBase64String(m.Groups[3].Value) : QP(m.Groups[3].Value, true));
            last = m.Index + m.Length;
        }
        Flush();
        return sb.Append(s[last..]).ToString();
    }
}
