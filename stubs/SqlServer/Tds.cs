// Stand-in for Microsoft SQL Server used by the tests and the local start: TDS packet framing, a byte reader and the token writer.
using System.Text;

namespace SqlStandIn;

/// <summary>Reads and writes TDS messages (8-byte packet headers, split at the negotiated packet size).</summary>
sealed class Packets
{
    readonly Stream s;
    public int Size = 4096;
    public Packets(Stream s) { this.s = s; }

    /// <summary>Reads one message (all its packets); type and status come from its first packet. Throws at end of stream.</summary>
    public (byte Type, byte Status, byte[] Data) Read()
    {
        var ms = new MemoryStream(); var h = new byte[8]; (byte, byte)? first = null;
        do
        {
            s.ReadExactly(h);
            var body = new byte[Math.Max(0, ((h[2] << 8) | h[3]) - 8)];
            s.ReadExactly(body);
            first ??= (h[0], h[1]);
            ms.Write(body);
        } while ((h[1] & 1) == 0);
        return (first.Value.Item1, first.Value.Item2, ms.ToArray());
    }

    public void Send(byte[] p, byte type = 4)
    {
        int max = Size - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, p.Length - off);
            var pk = new byte[n + 8];
            pk[0] = type; pk[1] = (byte)(off + n >= p.Length ? 1 : 0);
            pk[2] = (byte)((n + 8) >> 8); pk[3] = (byte)(n + 8); pk[6] = id++;
            Buffer.BlockCopy(p, off, pk, 8, n);
            s.Write(pk); off += n;
        } while (off < p.Length);
        s.Flush();
    }
}

/// <summary>Little-endian reader over one request message.</summary>
sealed class Rd
{
    readonly byte[] b; public int P;
    public Rd(byte[] b, int p = 0) { this.b = b; P = p; }
    public bool End => P >= b.Length;
    public byte Peek => b[P];
    public byte U8() => b[P++];
    public int U16() { int v = b[P] | (b[P + 1] << 8); P += 2; return v; }
    public int I32() { int v = BitConverter.ToInt32(b, P); P += 4; return v; }
    public long I64() { long v = BitConverter.ToInt64(b, P); P += 8; return v; }
    public byte[] Take(int n) { var r = new byte[n]; Buffer.BlockCopy(b, P, r, 0, n); P += n; return r; }
    public string Ucs(int chars) { var s = Encoding.Unicode.GetString(b, P, chars * 2); P += chars * 2; return s; }
    public string BVar() => Ucs(U8());
    public string UsVar() => Ucs(U16());
    /// <summary>Skips ALL_HEADERS (TDS 7.2+) at the start of batches, RPCs and transaction-manager requests.</summary>
    public void SkipAllHeaders() { int total = BitConverter.ToInt32(b, P); P += total; }
}

/// <summary>Result column kinds that the stand-in sends.</summary>
enum Col { Int4, Int8, Bit, Float, Date, Time, Text, Bin }

/// <summary>Builds a tabular-result message token by token.</summary>
sealed class Tokens
{
    public readonly MemoryStream M = new();
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
    public void B(int v) => M.WriteByte((byte)v);
    public void U16(int v) { B(v); B(v >> 8); }
    public void I32(int v) => M.Write(BitConverter.GetBytes(v));
    public void I64(long v) => M.Write(BitConverter.GetBytes(v));
    public void Bytes(byte[] b) => M.Write(b);
    public void Ucs(string s) => Bytes(Encoding.Unicode.GetBytes(s));
    public void BVar(string s) { B(s.Length); Ucs(s); }
    public void UsVar(string s) { U16(s.Length); Ucs(s); }
    public byte[] ToArray() => M.ToArray();

    public void EnvStr(int type, string nv, string ov) { B(0xE3); U16(3 + 2 * (nv.Length + ov.Length)); B(type); BVar(nv); BVar(ov); }
    public void EnvBin(int type, byte[] nv, byte[] ov) { B(0xE3); U16(3 + nv.Length + ov.Length); B(type); B(nv.Length); Bytes(nv); B(ov.Length); Bytes(ov); }

    public void LoginAck()
    {
        const string name = "Microsoft SQL Server";
        B(0xAD); U16(1 + 4 + 1 + name.Length * 2 + 4);
        B(1); Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 }); BVar(name); Bytes(new byte[] { 16, 0, 0x0F, 0xA0 });
    }

    public int LastDone = -1;
    public void Done(int status, int curCmd, long count, int token = 0xFD) { B(token); LastDone = (int)M.Length; U16(status); U16(curCmd); I64(count); }
    /// <summary>Ends a response: the last DONE loses its MORE flag (or a plain DONE is added).</summary>
    public void Finish() { if (LastDone < 0) Done(0, 0, 0); else M.GetBuffer()[LastDone] &= 0xFE; }

    public void Error(int number, string msg, int cls = 16, int state = 1)
    {
        if (msg.Length > 4000) msg = msg[..4000];
        const string server = "standin";
        B(0xAA); U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        I32(number); B(state); B(cls); UsVar(msg); BVar(server); BVar(""); I32(1);
    }

    public void ReturnStatus(int v) { B(0x79); I32(v); }

    public void ColMetadata(IList<(string name, Col kind)> cols)
    {
        B(0x81); U16(cols.Count);
        foreach (var (name, kind) in cols)
        {
            I32(0); U16(1); // user type, flags: nullable
            switch (kind)
            {
                case Col.Int4: B(0x26); B(4); break;
                case Col.Int8: B(0x26); B(8); break;
                case Col.Bit: B(0x68); B(1); break;
                case Col.Float: B(0x6D); B(8); break;
                case Col.Date: B(0x2A); B(7); break;
                case Col.Time: B(0x29); B(7); break;
                case Col.Text: B(0xE7); U16(0xFFFF); Bytes(Collation); break;
                case Col.Bin: B(0xA5); U16(0xFFFF); break;
            }
            BVar(name.Length > 128 ? name[..128] : name);
        }
    }

    /// <summary>Writes one value of a ROW token; v is already converted to the column kind (or null).</summary>
    public void Value(Col kind, object v)
    {
        if (kind is Col.Text or Col.Bin)
        {
            if (v == null) { I64(-1); return; }
            var data = v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
            I64(data.Length);
            if (data.Length > 0) { I32(data.Length); Bytes(data); }
            I32(0);
            return;
        }
        if (v == null) { B(0); return; }
        switch (kind)
        {
            case Col.Int4: B(4); I32((int)v); break;
            case Col.Int8: B(8); I64((long)v); break;
            case Col.Bit: B(1); B((bool)v ? 1 : 0); break;
            case Col.Float: B(8); I64(BitConverter.DoubleToInt64Bits((double)v)); break;
            case Col.Date:
                var d = (DateTime)v; long t = d.TimeOfDay.Ticks; int days = (int)(d.Date.Ticks / TimeSpan.TicksPerDay);
                B(8); for (int i = 0; i < 5; i++) B((int)(t >> (8 * i))); B(days); B(days >> 8); B(days >> 16);
                break;
            case Col.Time:
                long tt = ((TimeSpan)v).Ticks; B(5); for (int i = 0; i < 5; i++) B((int)(tt >> (8 * i)));
                break;
        }
    }
}
