// Stand-in for Microsoft SQL Server used by the tests and the local start: SQL functions registered on each SQLite
// connection for what the rewriter maps T-SQL onto (XML .value()/.exist(), dates stored as 'yyyy-MM-dd HH:mm:ss.fff' text).
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Microsoft.Data.Sqlite;

namespace SqlStandIn;

static class SqlFunctions
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Register(SqliteConnection c)
    {
        c.CreateFunction("xml_value", (object x, object path, object type) => XmlValue(x, path, type), true);
        c.CreateFunction("xml_exist", (object x, object path) => XmlExist(x, path), true);
        c.CreateFunction("sql_date", (object d) => D(d) is DateTime v ? Rpc.DateText(v.Date) : null, true);
        c.CreateFunction("sql_datetime", (object d) => D(d) is DateTime v ? Rpc.DateText(v) : d is DBNull ? null : d, true);
        c.CreateFunction("dateadd", (object u, object n, object d) => D(d) is DateTime v && n is not (null or DBNull) ? Rpc.DateText(Add(Unit(u), (int)Convert.ToDouble(n, Inv), v)) : null, true);
        c.CreateFunction("datediff", (object u, object a, object b) => D(a) is DateTime x && D(b) is DateTime y ? Diff(Unit(u), x, y) : (long?)null, true);
        c.CreateFunction("year", (object d) => D(d)?.Year, true);
        c.CreateFunction("month", (object d) => D(d)?.Month, true);
        c.CreateFunction("day", (object d) => D(d)?.Day, true);
        c.CreateFunction("serverproperty", (object p) => "EngineEdition".Equals(p as string, StringComparison.OrdinalIgnoreCase) ? 3L : (long?)null, true); // 3: Enterprise (EF6 asks whether it is Azure)
    }

    /// <summary>
    /// Only text is read as a date, since dates are kept as text here. A number given to any date
    /// function gives NULL, whereas SQL Server converts numbers to dates.
    /// </summary>
    static DateTime? D(object o) => o is string s && DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d) ? d : null;

    static string Unit(object u) => (u as string ?? "").ToLowerInvariant() switch
    {
        "yy" or "yyyy" => "year", "qq" or "q" => "quarter", "mm" or "m" => "month", "dy" or "y" => "dayofyear",
        "dd" or "d" => "day", "wk" or "ww" => "week", "dw" or "w" => "weekday", "hh" => "hour", "mi" or "n" => "minute",
        "ss" or "s" => "second", "ms" => "millisecond", var x => x,
    };

    static DateTime Add(string unit, int n, DateTime d) => unit switch
    {
        "year" => d.AddYears(n), "quarter" => d.AddMonths(3 * n), "month" => d.AddMonths(n), "week" => d.AddDays(7 * n),
        "hour" => d.AddHours(n), "minute" => d.AddMinutes(n), "second" => d.AddSeconds(n), "millisecond" => d.AddMilliseconds(n),
        _ => d.AddDays(n),
    };

    /// <summary>DATEDIFF counts unit boundaries crossed, as T-SQL does.</summary>
    static long Diff(string unit, DateTime a, DateTime b)
    {
        long Ticks(long per) => b.Ticks / per - a.Ticks / per;
        return unit switch
        {
            "year" => b.Year - a.Year,
            "quarter" => b.Year * 4 + (b.Month - 1) / 3 - (a.Year * 4 + (a.Month - 1) / 3),
            "month" => b.Year * 12 + b.Month - (a.Year * 12 + a.Month),
            "week" => (long)(b.Date.AddDays(-(int)b.DayOfWeek) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7,
            "hour" => Ticks(TimeSpan.TicksPerHour), "minute" => Ticks(TimeSpan.TicksPerMinute),
            "second" => Ticks(TimeSpan.TicksPerSecond), "millisecond" => Ticks(TimeSpan.TicksPerMillisecond),
            _ => Ticks(TimeSpan.TicksPerDay),
        };
    }

    /// <summary>Evaluates an XPath over an XML text; null for NULL or badly formed XML.</summary>
    static object Eval(object x, object path)
    {
        if (x is not string s || s.Length == 0 || path is not string p) return null;
        try { return new XPathDocument(new StringReader(s)).CreateNavigator().Evaluate(p); }
        catch { return null; }
    }

    static object XmlValue(object x, object path, object type)
    {
        // When the path selects several nodes, the first node's text is used. SQL Server instead
        // rejects a .value() path that is not a singleton.
        string s = Eval(x, path) switch { XPathNodeIterator it => it.MoveNext() ? it.Current.Value : null, null => null, var r => Convert.ToString(r, Inv) };
        if (s == null) return null;
        string t = (type as string ?? "").ToLowerInvariant();
        switch (Regex.Match(t, @"\w+").Value)
        {
            case "int" or "bigint" or "smallint" or "tinyint": return long.TryParse(s.Trim(), Inv, out var l) ? l : null;
            case "decimal" or "numeric" or "float" or "real" or "money": return double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? d : null;
            case "bit": return s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
            case "date" or "datetime" or "datetime2" or "smalldatetime": return D(s) is DateTime dt ? Rpc.DateText(dt) : null;
        }
        var len = Regex.Match(t, @"\(\s*(\d+)\s*\)");
        return len.Success && s.Length > int.Parse(len.Groups[1].Value) ? s[..int.Parse(len.Groups[1].Value)] : s;
    }

    static object XmlExist(object x, object path) => Eval(x, path) switch
    {
        null => null,
        XPathNodeIterator it => it.MoveNext() ? 1L : 0L,
        bool b => b ? 1L : 0L,
        _ => 1L,
    };
}
