// Stand-in for Microsoft SQL Server used by the tests and the local start: decoding of RPC requests and their typed parameters.
using System.Globalization;
using System.Text;

namespace SqlStandIn;

/// <summary>
/// Decodes an RPC request into a list of calls, each with a procedure name (sent by name, or by id,
/// where id 10 becomes sp_executesql and any other id becomes "#" plus the number) and its named
/// parameters in order. Each parameter's TYPE_INFO is read first to learn the length prefix, scale
/// and maximum length, then the value is converted to a long, double, string, byte[] or null for
/// SQLite, with dates and times turned into text.
/// </summary>
sealed class RpcCall
{
    public string Proc;
    public readonly List<(string Name, object Value)> Params = new();
}

static class Rpc
{
    public static List<RpcCall> Parse(byte[] data)
    {
        var r = new Rd(data); r.SkipAllHeaders();
        var calls = new List<RpcCall>();
        while (!r.End)
        {
            var c = new RpcCall();
            int n = r.U16();
            c.Proc = n != 0xFFFF ? r.Ucs(n) : r.U16() is var pid && pid == 10 ? "sp_executesql" : "#" + pid; // by name, or a system procedure id
            r.U16(); // option flags
            while (!r.End && r.Peek is not (0x80 or 0xFE or 0xFF))
            {
                string name = r.BVar(); r.U8(); // status flags (output parameters are not supported)
                c.Params.Add((name, ReadValue(r)));
            }
            if (!r.End) r.U8(); // batch separator
            calls.Add(c);
        }
        return calls;
    }

    /// <summary>Text form in which dates are stored and compared.</summary>
    public static string DateText(DateTime d) => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    /// <summary>Reads TYPE_INFO and the value; returns what is bound to SQLite (long, double, string, byte[] or null).</summary>
    static object ReadValue(Rd r)
    {
        byte t = r.U8();
        switch (t) // fixed-length types
        {
            case 0x1F: return null;
            case 0x30: case 0x32: return (long)r.U8();
            case 0x34: return (long)(short)r.U16();
            case 0x38: return (long)r.I32();
            case 0x7F: return r.I64();
            case 0x3B: return (double)BitConverter.ToSingle(r.Take(4));
            case 0x3E: return BitConverter.ToDouble(r.Take(8));
            case 0x3C: case 0x7A: case 0x3D: case 0x3A: return Convert(t, r.Take(t is 0x3C or 0x3D ? 8 : 4), 0, 0);
        }
        int maxLen = 0, scale = 0;
        switch (t) // TYPE_INFO of variable-length types
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24: case 0x25: case 0x2D: case 0x27: case 0x2F: maxLen = r.U8(); break;
            case 0x6A: case 0x6C: case 0x37: case 0x3F: maxLen = r.U8(); r.U8(); scale = r.U8(); break;
            case 0x28: break;
            case 0x29: case 0x2A: case 0x2B: scale = r.U8(); break;
            case 0xA5: case 0xAD: maxLen = r.U16(); break;
            case 0xA7: case 0xAF: case 0xE7: case 0xEF: maxLen = r.U16(); r.Take(5); break;
            case 0xF1: if (r.U8() != 0) { r.BVar(); r.BVar(); r.UsVar(); } maxLen = 0xFFFF; break;
            case 0x23: case 0x63: case 0x22: // TEXT, NTEXT, IMAGE: 4-byte lengths
                r.I32(); if (t != 0x22) r.Take(5);
                int len = r.I32();
                return len == -1 ? null : Convert(t == 0x23 ? (byte)0xA7 : t == 0x63 ? (byte)0xE7 : (byte)0xA5, r.Take(len), 0, 0);
            default: throw new NotSupportedException($"parameter type 0x{t:X2} is not supported by the stand-in");
        }
        byte[] v;
        bool shortLen = t is 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF;
        if (t == 0xF1 || (shortLen && maxLen == 0xFFFF)) v = ReadPlp(r);
        else if (shortLen) { int n = r.U16(); v = n == 0xFFFF ? null : r.Take(n); }
        else { int n = r.U8(); v = n == 0 ? null : r.Take(n); }
        return v == null ? null : Convert(t, v, scale, maxLen);
    }

    static byte[] ReadPlp(Rd r)
    {
        if ((ulong)r.I64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (int n; (n = r.I32()) != 0;) ms.Write(r.Take(n));
        return ms.ToArray();
    }

    static long UInt(byte[] v, int from, int count) { long x = 0; for (int i = count - 1; i >= 0; i--) x = (x << 8) | v[from + i]; return x; }

    static object Convert(byte t, byte[] v, int scale, int maxLen)
    {
        switch (t)
        {
            case 0x26: return v.Length switch { 1 => (long)v[0], 2 => (long)BitConverter.ToInt16(v), 4 => (long)BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) };
            case 0x68: return v[0] != 0 ? 1L : 0L;
            case 0x6D: return v.Length == 4 ? BitConverter.ToSingle(v) : BitConverter.ToDouble(v);
            case 0x3C: case 0x3D: case 0x3A: case 0x7A: case 0x6E: case 0x6F:
                bool money = t is 0x3C or 0x7A or 0x6E;
                if (money) return v.Length == 4 ? BitConverter.ToInt32(v) / 10000.0 : ((long)BitConverter.ToInt32(v) << 32 | (uint)BitConverter.ToInt32(v, 4)) / 10000.0;
                var baseDay = new DateTime(1900, 1, 1);
                if (v.Length == 4) return DateText(baseDay.AddDays(BitConverter.ToUInt16(v)).AddMinutes(BitConverter.ToUInt16(v, 2)));
                return DateText(baseDay.AddDays(BitConverter.ToInt32(v)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0)));
            case 0x6A: case 0x6C: case 0x37: case 0x3F:
                var m = new int[4]; for (int i = 0; i < 4 && 1 + i * 4 < v.Length; i++) m[i] = BitConverter.ToInt32(v, 1 + i * 4);
                // Decimal and numeric values are bound as double here, so digits beyond double
                // precision are lost, while SQL Server keeps them exact.
                return (double)new decimal(m[0], m[1], m[2], v[0] == 0, (byte)scale);
            case 0x24: return new Guid(v).ToString().ToUpperInvariant();
            case 0x28: return DateText(new DateTime(UInt(v, 0, 3) * TimeSpan.TicksPerDay));
            case 0x29: case 0x2A: case 0x2B:
                int tl = t == 0x29 ? v.Length : v.Length - (t == 0x2A ? 3 : 5);
                long ticks = UInt(v, 0, tl); for (int i = scale; i < 7; i++) ticks *= 10;
                if (t == 0x29) return new TimeSpan(ticks).ToString("hh\\:mm\\:ss\\.fffffff", CultureInfo.InvariantCulture);
                var d = new DateTime(UInt(v, tl, 3) * TimeSpan.TicksPerDay + ticks);
                if (t == 0x2B) d = d.AddMinutes(BitConverter.ToInt16(v, tl + 3)); // clock time at the given offset
                return DateText(d);
            // Single-byte text is decoded as Latin-1 whatever collation its TYPE_INFO carried,
            // since those five bytes are skipped, while SQL Server reads it by the collation's
            // code page.
            case 0xA7: case 0xAF: case 0x27: case 0x2F: return Encoding.Latin1.GetString(v);
            case 0xE7: case 0xEF: case 0xF1:
                var s = Encoding.Unicode.GetString(v);
                return s.Length > 0 && s[0] == '\uFEFF' ? s[1..] : s;
            default: return v; // binary kinds
        }
    }
}
