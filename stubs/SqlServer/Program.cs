// Stand-in for Microsoft SQL Server used by the tests and the local start: a TDS listener on 127.0.0.1 (enough for Mono's
// System.Data.SqlClient with Encrypt=false) that hands each statement to SQLite, one .db file per Database= name.
// Usage: dotnet SqlServer.dll --port 14330 --data <folder for the .db files> --schemas <folder holding <Database>.sql files>
// SQLSTANDIN_TRACE=1 logs each statement received and its rewritten form to stderr.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlStandIn;

static class Program
{
    static int Main(string[] args)
    {
        var opt = new Dictionary<string, string> { ["--port"] = "14330", ["--data"] = ".data", ["--schemas"] = "db" };
        for (int i = 0; i < args.Length; i += 2)
            if (opt.ContainsKey(args[i]) && i + 1 < args.Length) opt[args[i]] = args[i + 1];
            else { Console.Error.WriteLine("usage: SqlServer --port N --data DIR --schemas DIR"); return 2; }
        string data = opt["--data"], schemas = opt["--schemas"]; int port = int.Parse(opt["--port"]);
        Directory.CreateDirectory(data);
        Database.DataDir = Path.GetFullPath(data);
        Database.SchemaDir = Path.GetFullPath(schemas);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on {port}");
        Console.Out.Flush();
        for (int n = 1; ; n++) new Thread(new Session(listener.AcceptTcpClient(), n).Run) { IsBackground = true }.Start();
    }
}

/// <summary>One client connection: prelogin, login, then batches, RPCs, transaction requests and attentions.</summary>
sealed class Session
{
    readonly TcpClient client;
    readonly Packets pk;
    readonly int id;
    readonly object gate = new();
    bool busy; // a request is running (guarded by gate)
    Exec ex;

    public Session(TcpClient c, int id) { client = c; this.id = id; c.NoDelay = true; pk = new Packets(c.GetStream()); }

    /// <summary>A reader thread queues requests; an ATTENTION that arrives while a request runs interrupts SQLite and
    /// turns that request's answer into DONE(ATTN); one that arrives between requests is answered on its own.</summary>
    public void Run()
    {
        var queue = new System.Collections.Concurrent.BlockingCollection<(byte Type, byte Status, byte[] Data)>();
        new Thread(() =>
        {
            try
            {
                while (pk.Read() is var (type, status, data))
                    lock (gate)
                        if (type == 0x06 && busy && ex != null) { ex.Attention = true; SQLitePCL.raw.sqlite3_interrupt(ex.Conn.Handle); }
                        else queue.Add((type, status, data));
            }
            catch (Exception) { }
            lock (gate) if (busy && ex != null) SQLitePCL.raw.sqlite3_interrupt(ex.Conn.Handle);
            queue.CompleteAdding();
        }) { IsBackground = true }.Start();
        try
        {
            foreach (var (type, status, data) in queue.GetConsumingEnumerable())
            {
                var t = new Tokens();
                lock (gate) busy = true;
                int size = Handle(type, status, data, t);
                lock (gate)
                {
                    busy = false;
                    if (ex != null && ex.Attention) { ex.Attention = false; t = new Tokens(); t.Done(0x20, 0, 0); }
                }
                pk.Send(t.ToArray());
                if (size > 0) pk.Size = size;
            }
        }
        catch (IOException) { }
        catch (Exception e) { Console.Error.WriteLine($"connection {id}: {e}"); }
        finally { ex?.Close(); client.Dispose(); }
    }

    /// <summary>Answers one request into t; returns a new packet size after a login, else 0.</summary>
    int Handle(byte type, byte status, byte[] data, Tokens t)
    {
        switch (type)
        {
            case 0x12: Prelogin(t); return 0;
            case 0x10: return Login(data, t);
            case 0x06: t.Done(0x20, 0, 0); return 0; // ATTENTION between requests: acknowledge it
        }
        try
        {
            if (ex == null) throw new SqlError(18456, "Login failed: no LOGIN7 received.");
            if ((status & 0x08) != 0 && (status & 0x10) == 0) ex.Rollback(null); // RESETCONNECTION of a pooled connection
            var r = new Rd(data);
            switch (type)
            {
                case 0x01: r.SkipAllHeaders(); ex.Batch(Encoding.Unicode.GetString(data, r.P, data.Length - r.P), new(), t, 0xFD); break;
                case 0x03: foreach (var call in Rpc.Parse(data)) ex.Rpc(call, t); break;
                case 0x0E: Transaction(r, t); break;
                default: throw new SqlError(50000, $"TDS message type {type} is not supported by the stand-in");
            }
        }
        catch (Exception e)
        {
            var (n, msg) = Exec.ErrorOf(e);
            t.Error(n, msg); t.Done(3, 0, 0);
        }
        t.Finish();
        return 0;
    }

    void Prelogin(Tokens t)
    {
        // VERSION, ENCRYPTION (2 = NOT_SUP), INSTOPT, THREADID, MARS (off), terminator
        byte[][] opts = { new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int off = opts.Length * 5 + 1;
        for (int i = 0; i < opts.Length; i++) { t.B(i); t.B(off >> 8); t.B(off); t.B(0); t.B(opts[i].Length); off += opts[i].Length; }
        t.B(0xFF);
        foreach (var o in opts) t.Bytes(o);
    }

    int Login(byte[] d, Tokens t)
    {
        string Str(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        int size = BitConverter.ToInt32(d, 8);
        if (size is < 512 or > 32767) size = 4096;
        string db = Str(68);
        if (db.Length == 0) db = "master";
        try { ex = new Exec(Database.Get(db), id); }
        catch (Exception e)
        {
            Console.Error.WriteLine($"cannot open database {db}: {e.Message}");
            t.Error(4060, $"Cannot open database \"{db}\" requested by the login. {e.Message}", 11); t.Done(2, 0, 0);
            return 0;
        }
        t.EnvStr(1, db, "master");
        t.EnvStr(2, "us_english", "");
        t.EnvBin(7, Tokens.Collation, Array.Empty<byte>());
        t.EnvStr(4, size.ToString(), "4096");
        t.LoginAck();
        t.Done(0, 0, 0);
        return size;
    }

    /// <summary>Transaction-manager request: begin (with isolation level), commit, rollback, save point.</summary>
    void Transaction(Rd r, Tokens t)
    {
        r.SkipAllHeaders();
        int req = r.U16();
        switch (req)
        {
            case 5: { int iso = r.U8(); r.BVar(); ex.Begin(t, iso); break; }
            case 7 or 8:
            {
                string name = r.BVar();
                int flags = r.End ? 0 : r.U8();
                if (req == 7) ex.Commit(t);
                else if (name.Length > 0) ex.Raw($"ROLLBACK TO \"{name.Replace("\"", "")}\"");
                else ex.Rollback(t);
                if ((flags & 1) != 0) { int iso = r.U8(); r.BVar(); ex.Begin(t, iso); }
                break;
            }
            case 9: ex.Raw($"SAVEPOINT \"{r.BVar().Replace("\"", "")}\""); break;
            default: throw new SqlError(50000, $"transaction request {req} (distributed transactions) is not supported by the stand-in");
        }
        t.Done(0, 0, 0);
    }
}
