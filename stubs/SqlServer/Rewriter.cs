// Stand-in for Microsoft SQL Server used by the tests and the local start: rewrites the T-SQL that the project sends into
// SQLite SQL. Each step is a small regex or function over the statement text with string literals and comments masked, so
// no step touches the inside of a literal. To extend the dialect, add a step to Rewrite() (or Ddl() for CREATE/ALTER TABLE).
using System.Text.RegularExpressions;

namespace SqlStandIn;

/// <summary>One batch of SQL text with its string literals masked as \u0001index\u0002.</summary>
sealed class Sql
{
    public readonly List<string> Lits = new(); // literal contents, unescaped
    static readonly Regex LitRx = new(@"--[^\r\n]*|/\*[\s\S]*?\*/|(?:(?<![\w@#$])[Nn])?'((?:[^']|'')*)'");
    static readonly Regex PhRx = new("\u0001(\\d+)\u0002");

    public string Lit(string content) { Lits.Add(content); return "\u0001" + (Lits.Count - 1) + "\u0002"; }
    public string Mask(string text) => LitRx.Replace(text, m => m.Value[0] is '-' or '/' ? " " : Lit(m.Groups[1].Value.Replace("''", "'")));
    public string Unmask(string s) => PhRx.Replace(s, m => "'" + Lits[int.Parse(m.Groups[1].Value)].Replace("'", "''") + "'");
    public string LitValue(string placeholder) { var m = PhRx.Match(placeholder); return m.Success ? Lits[int.Parse(m.Groups[1].Value)] : null; }

    /// <summary>T-SQL needs no ';' between statements: EF6 sends INSERT … VALUES (…) or UPDATE … with, on the next line, the
    /// SELECT that reads back store-generated columns. A SELECT that starts a line at depth 0 there begins a new statement.</summary>
    static IEnumerable<string> ReadBack(string st)
    {
        if (!Regex.IsMatch(st, @"^\s*(?:INSERT\b[\s\S]*\bVALUES\s*\(|UPDATE\b)", RegexOptions.IgnoreCase)) return new[] { st };
        var m = Regex.Matches(st, @"^[ \t]*SELECT\b", RegexOptions.Multiline | RegexOptions.IgnoreCase)
            .FirstOrDefault(x => st[..x.Index].Count(c => c == '(') == st[..x.Index].Count(c => c == ')'));
        return m == null ? new[] { st } : new[] { st[..m.Index], st[m.Index..] };
    }

    /// <summary>Splits masked text into statements: on ';' and on lines holding only GO. With GO lines, a CREATE PROCEDURE
    /// runs to the end of its GO chunk (as in T-SQL); without them it ends at the next ';'.</summary>
    public static List<string> Split(string masked)
    {
        var chunks = Regex.Split(masked, @"^[ \t]*GO[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var list = new List<string>();
        foreach (var c in chunks)
        {
            if (chunks.Length > 1 && Rewriter.IsCreateProc(c)) { list.Add(c.Trim()); continue; }
            list.AddRange(c.Split(';').SelectMany(ReadBack).Select(x => x.Trim()).Where(x => x.Length > 0));
        }
        return list;
    }
}

static class Rewriter
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    const string Id = @"(?:""[^""]*""|\w+)";
    public const string NowLocal = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
    const string NowUtc = "strftime('%Y-%m-%d %H:%M:%f','now')";
    const string NewGuid = "upper(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6)))";
    const string Hints = @"NOLOCK|UPDLOCK|ROWLOCK|HOLDLOCK|READPAST|TABLOCKX?|PAGLOCK|XLOCK|NOWAIT|READCOMMITTED|READUNCOMMITTED|REPEATABLEREAD|SERIALIZABLE";

    public static bool IsCreateProc(string s) => Regex.IsMatch(s, @"^\s*(?:CREATE|ALTER)\s+PROC(?:EDURE)?\b", I);

    static string R(string s, string pattern, string repl) => Regex.Replace(s, pattern, repl, I);
    static string R(string s, string pattern, MatchEvaluator ev) => Regex.Replace(s, pattern, ev, I);

    /// <summary>Rewrites one masked T-SQL statement; returns SQLite text (still masked) and, for a SELECT, a type hint
    /// (a T-SQL type name or "@var") per select-list item where the expression itself says its type.</summary>
    public static string Rewrite(Sql sql, string s, out string[] hints)
    {
        s = Names(s);
        s = R(s, @"^\s*INSERT\s+(?!INTO\b)", "INSERT INTO ");
        s = R(s, $@"\s*\bWITH\s*\(\s*(?:{Hints})(?:\s*,\s*(?:{Hints}))*\s*\)", "");
        s = R(s, @"\bOPTION\s*\(\s*(?:RECOMPILE|MAXDOP\s+\d+|FAST\s+\d+)\s*\)", "");
        s = Top(s);
        s = R(s, @"\bOFFSET\s+(\(?[@\w]+\)?)\s+ROWS?\s+FETCH\s+(?:NEXT|FIRST)\s+(\(?[@\w]+\)?)\s+ROWS?\s+ONLY", "LIMIT $2 OFFSET $1");
        s = R(s, @"\bOFFSET\s+(\(?[@\w]+\)?)\s+ROWS?\b", "LIMIT -1 OFFSET $1");
        s = Output(s);
        hints = SelectHints(s);
        s = XmlMethods(s);
        s = Convert(s);
        s = Cast(s);
        s = Functions(sql, s);
        if (Regex.IsMatch(s, @"^\s*(?:CREATE|ALTER)\s+TABLE\b", I)) s = Ddl(s);
        s = R(s, @"\bCREATE\s+(UNIQUE\s+)?(?:NON)?CLUSTERED\s+INDEX", "CREATE $1INDEX");
        s = R(s, @"\bINCLUDE\s*\([^)]*\)", "");
        s = R(s, @"\(\s*MAX\s*\)", "");
        s = R(s, @"(?<!@)@(\w+)", m => "@" + m.Groups[1].Value.ToLowerInvariant());
        return s;
    }

    /// <summary>[x] → "x"; drops dbo. and [db].[dbo]. / db.. prefixes.</summary>
    static string Names(string s)
    {
        s = Regex.Replace(s, @"\[([^\]]*)\]", "\"$1\"");
        s = R(s, $@"(?:{Id}\s*\.\s*)?(?:""dbo""|\bdbo)\s*\.\s*(?=[""\w])", "");
        return R(s, $@"(?<![\w.""]){Id}\s*\.\.(?=[""\w])", "");
    }

    /// <summary>Index of the end of the expression level starting at 'from' (closing paren of the level, or end).</summary>
    public static int LevelEnd(string s, int from)
    {
        for (int i = from, depth = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')' && depth-- == 0) return i;
        }
        return s.Length;
    }

    static int CloseParen(string s, int open) => LevelEnd(s, open + 1);

    /// <summary>Splits on commas at paren depth 0.</summary>
    public static List<string> TopSplit(string s)
    {
        var r = new List<string>(); int depth = 0, start = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++; else if (s[i] == ')') depth--;
            else if (s[i] == ',' && depth == 0) { r.Add(s[start..i]); start = i + 1; }
        }
        r.Add(s[start..]);
        return r;
    }

    /// <summary>Position of the last keyword at depth 0 in s, or -1.</summary>
    public static int LastTop(string s, string kw)
    {
        int found = -1;
        foreach (Match m in Regex.Matches(s, $@"\b{kw}\b", I))
            if (s[..m.Index].Count(c => c == '(') == s[..m.Index].Count(c => c == ')')) found = m.Index;
        return found;
    }

    /// <summary>SELECT TOP n / TOP (n) / TOP (@p) → LIMIT at the end of that SELECT.</summary>
    static string Top(string s)
    {
        var rx = new Regex(@"\bSELECT(\s+(?:DISTINCT|ALL))?\s+TOP\s*(?:\(\s*([^()]+?)\s*\)|(\d+))(?:\s+PERCENT)?(?:\s+WITH\s+TIES)?", I);
        for (Match m; (m = rx.Match(s)).Success;)
        {
            string n = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            int e = LevelEnd(s, m.Index + m.Length);
            while (e > 0 && char.IsWhiteSpace(s[e - 1])) e--;
            s = s[..e] + " LIMIT " + n + s[e..];
            s = s[..m.Index] + "SELECT" + m.Groups[1].Value + s[(m.Index + m.Length)..];
        }
        return s;
    }

    /// <summary>INSERT/UPDATE/DELETE ... OUTPUT INSERTED.x, DELETED.y ... → ... RETURNING x, y.</summary>
    static string Output(string s)
    {
        string col = $@"(?:INSERTED|DELETED)\.(?:{Id}|\*)(?:\s+(?:AS\s+)?(?!FROM\b|WHERE\b|VALUES\b|SELECT\b|DEFAULT\b|INTO\b){Id})?";
        var m = Regex.Match(s, $@"\s*\bOUTPUT\s+({col}(?:\s*,\s*{col})*)", I);
        if (!m.Success) return s;
        string cols = R(m.Groups[1].Value, @"\b(?:INSERTED|DELETED)\.", "");
        return (s[..m.Index] + " " + s[(m.Index + m.Length)..]).TrimEnd() + " RETURNING " + cols;
    }

    /// <summary>Per select-list item: the T-SQL type its expression names (COUNT/DATEDIFF/YEAR.. → int, DATEADD/GETDATE.. →
    /// datetime, CAST/CONVERT → target type, CASE of CAST(.. AS BIT) → bit, a lone @variable → "@name"), else null.</summary>
    static string[] SelectHints(string s)
    {
        var m = Regex.Match(s, @"^\s*SELECT\s+(?:DISTINCT\s+|ALL\s+)?", I);
        return m.Success ? TopSplit(s[m.Length..SelectListEnd(s, m.Length)]).Select(item => Hint(item.Trim())).ToArray() : null;
    }

    /// <summary>End of a select list that starts at 'from': the first FROM/WHERE/... at depth 0, or the end.</summary>
    public static int SelectListEnd(string s, int from)
    {
        for (int i = from, depth = 0; i < s.Length; i++)
        {
            if (s[i] == '(') depth++; else if (s[i] == ')') depth--;
            else if (depth == 0 && (i == 0 || !char.IsLetterOrDigit(s[i - 1]) && s[i - 1] != '_')
                && Regex.IsMatch(s.AsSpan(i), @"^(?:FROM|WHERE|GROUP|ORDER|UNION|LIMIT|HAVING|EXCEPT|INTERSECT)\b", I)) return i;
        }
        return s.Length;
    }

    static string Hint(string e)
    {
        for (int pass = 0; pass < 2; pass++)
        {
            var v = Regex.Match(e, @"^@(\w+)$");
            if (v.Success) return "@" + v.Groups[1].Value.ToLowerInvariant();
            var f = Regex.Match(e, @"^(\w+)\s*\(", I);
            if (f.Success && CloseParen(e, f.Length - 1) == e.Length - 1)
            {
                string inner = e[f.Length..^1];
                switch (f.Groups[1].Value.ToUpperInvariant())
                {
                    case "COUNT" or "DATEDIFF" or "YEAR" or "MONTH" or "DAY" or "LEN": return "int";
                    case "DATEADD" or "GETDATE" or "GETUTCDATE" or "SYSDATETIME" or "SYSUTCDATETIME": return "datetime";
                    case "CONVERT": return TopSplit(inner)[0].Trim();
                    case "CAST": int a = LastTop(inner, "AS"); return a < 0 ? null : inner[(a + 2)..].Trim();
                }
            }
            if (Regex.IsMatch(e, @"^CASE\b[\s\S]*\bEND$", I) && Regex.IsMatch(e, @"\bAS\s+BIT\s*\)", I)) return "bit";
            e = Regex.Replace(e, $@"\s+(?:AS\s+)?{Id}$", "", I); // drop the alias and try again
        }
        return null;
    }

    /// <summary>expr.value('xpath', 'type') → xml_value(expr, ...); expr.exist('xpath') → xml_exist(expr, ...).</summary>
    static string XmlMethods(string s)
    {
        var rx = new Regex(@"\.\s*(value|exist)\s*\(", I | RegexOptions.RightToLeft);
        for (Match m; (m = rx.Match(s)).Success;)
        {
            int open = m.Index + m.Length - 1, close = CloseParen(s, open), start = m.Index;
            while (start > 0 && char.IsWhiteSpace(s[start - 1])) start--;
            if (start > 0 && s[start - 1] == ')')
            {
                for (int depth = 0; --start >= 0;)
                {
                    if (s[start] == ')') depth++;
                    else if (s[start] == '(' && --depth == 0) break;
                }
                while (start > 0 && (char.IsLetterOrDigit(s[start - 1]) || s[start - 1] == '_')) start--;
            }
            else while (start > 0 && (char.IsLetterOrDigit(s[start - 1]) || s[start - 1] is '_' or '.' or '"')) start--;
            string fn = m.Groups[1].Value.ToLowerInvariant() == "value" ? "xml_value" : "xml_exist";
            s = s[..start] + fn + "(" + s[start..m.Index].Trim() + ", " + s[(open + 1)..close] + ")" + s[(close + 1)..];
        }
        return s;
    }

    /// <summary>CONVERT(type, x[, style]) → CAST(x AS type), innermost first.</summary>
    static string Convert(string s)
    {
        var rx = new Regex(@"\bCONVERT\s*\(", I | RegexOptions.RightToLeft);
        for (Match m; (m = rx.Match(s)).Success;)
        {
            int open = m.Index + m.Length - 1, close = CloseParen(s, open);
            var args = TopSplit(s[(open + 1)..close]);
            if (args.Count < 2) break;
            s = s[..m.Index] + "CAST(" + args[1].Trim() + " AS " + args[0].Trim() + ")" + s[(close + 1)..];
        }
        return s;
    }

    /// <summary>CAST(x AS type) with a T-SQL type → the SQLite form (text, integer, real, blob, or a date function).</summary>
    static string Cast(string s)
    {
        var rx = new Regex(@"\bCAST\s*\(", I);
        for (int limit = s.Length; ;)
        {
            var m = rx.Matches(s).Where(x => x.Index < limit).LastOrDefault();
            if (m == null) break;
            limit = m.Index;
            int open = m.Index + m.Length - 1, close = CloseParen(s, open);
            string inner = s[(open + 1)..close];
            int a = LastTop(inner, "AS");
            if (a < 0) continue;
            string x = inner[..a].Trim(), type = Regex.Match(inner[(a + 2)..], @"\w+").Value.ToLowerInvariant();
            string repl = type switch
            {
                "nvarchar" or "varchar" or "nchar" or "char" or "xml" or "text" or "ntext" or "uniqueidentifier" or "sysname" => $"CAST({x} AS TEXT)",
                "int" or "bigint" or "smallint" or "tinyint" or "integer" => $"CAST({x} AS INTEGER)",
                "bit" => $"(CAST({x} AS INTEGER) <> 0)",
                "decimal" or "numeric" or "float" or "real" or "money" or "smallmoney" => $"CAST({x} AS REAL)",
                "date" => $"sql_date({x})",
                "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" => $"sql_datetime({x})",
                "varbinary" or "binary" or "image" => $"CAST({x} AS BLOB)",
                _ => null,
            };
            if (repl != null) s = s[..m.Index] + repl + s[(close + 1)..];
        }
        return s;
    }

    /// <summary>Built-in functions and @@ globals.</summary>
    static string Functions(Sql sql, string s)
    {
        s = R(s, @"\bDEFAULT\s+((?:GETDATE|GETUTCDATE|SYSDATETIME|SYSUTCDATETIME|NEWID)\s*\(\s*\))", "DEFAULT ($1)");
        s = R(s, @"\b(?:GETDATE|SYSDATETIME)\s*\(\s*\)|\bCURRENT_TIMESTAMP\b", NowLocal);
        s = R(s, @"\b(?:GETUTCDATE|SYSUTCDATETIME)\s*\(\s*\)", NowUtc);
        s = R(s, @"\bNEWID\s*\(\s*\)", NewGuid);
        s = R(s, @"\bSCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY\b", "last_insert_rowid()");
        s = R(s, @"@@ROWCOUNT\b", "changes()");
        s = R(s, @"\bISNULL\s*\(", "ifnull(");
        s = R(s, @"\bLEN\s*\(", "length(");
        s = R(s, @"\bTRUNCATE\s+TABLE\b", "DELETE FROM");
        s = R(s, @"\b(DATEADD|DATEDIFF)\s*\(\s*(\w+)\s*,", m => m.Groups[1].Value.ToLowerInvariant() + "(" + sql.Lit(m.Groups[2].Value.ToLowerInvariant()) + ",");
        s = R(s, "\\bOBJECT_ID\\s*\\(\\s*(\u0001\\d+\u0002)(?:\\s*,\\s*\u0001\\d+\u0002)?\\s*\\)", m =>
        {
            string name = sql.LitValue(m.Groups[1].Value).Split('.').Last().Trim('[', ']', '"');
            return $"(SELECT rowid FROM sqlite_master WHERE type IN ('table','view') AND name = {sql.Lit(name)} COLLATE NOCASE)";
        });
        return R(s, @"\bCOLLATE\s+\w+", "COLLATE NOCASE");
    }

    /// <summary>CREATE/ALTER TABLE: identity columns, clustered keys, storage options, case-insensitive text columns.</summary>
    static string Ddl(string s)
    {
        string identCol = null;
        s = R(s, $@"(?<=(?:[(,]|\bADD(?:\s+COLUMN)?)\s*{Id}\s+)""(\w+)""", "$1"); // [Id] [int]: unquote the type
        s = R(s, $@"({Id})\s+(BIG|SMALL|TINY)?INT(?:EGER)?\s+(?:NOT\s+NULL\s+)?IDENTITY\s*(?:\(\s*\d+\s*,\s*\d+\s*\))?(?:\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY(?:\s+(?:NON)?CLUSTERED)?)?", m =>
        {
            if (!m.Groups[3].Success) identCol = m.Groups[1].Value.Trim('"');
            return m.Groups[1].Value + " INTEGER PRIMARY KEY AUTOINCREMENT" + (m.Groups[2].Value.ToUpperInvariant() == "BIG" ? " /*BIGINT*/" : "");
        });
        if (identCol != null) // the identity column became the key: a table-level key on it goes, one on other columns becomes UNIQUE
            s = R(s, $@",\s*(?:CONSTRAINT\s+{Id}\s+)?PRIMARY\s+KEY\s*(?:(?:NON)?CLUSTERED\s*)?\(([^)]*)\)", m =>
                Regex.Replace(m.Groups[1].Value, @"[\s""]|\bASC\b", "", I).Equals(identCol, StringComparison.OrdinalIgnoreCase) ? "" : $", UNIQUE ({m.Groups[1].Value})");
        s = R(s, $@"\bCONSTRAINT\s+{Id}\s+(?=PRIMARY\s+KEY|UNIQUE)", "");
        s = R(s, @"\b(?:NON)?CLUSTERED\b", "");
        s = R(s, @"\bWITH\s*\(\s*(?:PAD_INDEX|STATISTICS_NORECOMPUTE|IGNORE_DUP_KEY|ALLOW_ROW_LOCKS|ALLOW_PAGE_LOCKS|FILLFACTOR|OPTIMIZE_FOR_SEQUENTIAL_KEY|DATA_COMPRESSION)[^)]*\)", "");
        s = R(s, @"\b(?:TEXTIMAGE_)?ON\s+""?PRIMARY""?", "");
        return R(s, $@"(?<=(?:[(,]|\bADD(?:\s+COLUMN)?)\s*{Id}\s+)(?:N?VARCHAR|N?CHAR|N?TEXT|XML|UNIQUEIDENTIFIER|SYSNAME)\b(?:\s*\(\s*(?:MAX|\d+)\s*\))?(?!\s*COLLATE)", "$0 COLLATE NOCASE");
    }
}
