// Stand-in for Microsoft SQL Server used by the tests and the local start: runs batches on SQLite (one .db file per
// database, created from <schemas>/<Database>.sql), keeps batch variables and stored procedures, and types result columns.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlStandIn;

sealed class SqlError : Exception { public readonly int Number; public SqlError(int n, string m) : base(m) { Number = n; } }

sealed class Var { public object Value; public string Type; }

sealed class Proc { public readonly List<(string Name, string Type, string Default)> Params = new(); public string Body; }

/// <summary>One database: its file, its stored procedures and its bigint identity columns.</summary>
sealed class Database
{
    public static string DataDir, SchemaDir;
    static readonly Dictionary<string, Database> All = new(StringComparer.OrdinalIgnoreCase);
    public readonly string Name, File;
    public readonly Dictionary<string, Proc> Procs = new(StringComparer.OrdinalIgnoreCase);
    public volatile HashSet<string> BigIds = new();

    public static Database Get(string name) { lock (All) return All.TryGetValue(name, out var d) ? d : All[name] = new Database(name); }

    Database(string name)
    {
        Name = name; File = Path.Combine(DataDir, name + ".db");
        string schema = Path.Combine(SchemaDir ?? "", name + ".sql");
        // A database that has no .db file yet is created here, and starts empty when no schema
        // file exists; SQL Server instead refuses a login to a database that does not exist.
        bool create = !System.IO.File.Exists(File);
        var ex = new Exec(this, 0);
        try
        {
            if (System.IO.File.Exists(schema))
            {
                if (create) ex.Raw("BEGIN");
                var sql = new Sql();
                foreach (var st in Sql.Split(sql.Mask(System.IO.File.ReadAllText(schema))))
                    if (Rewriter.IsCreateProc(st)) AddProc(sql, st);
                    else if (create) ex.Statement(sql, st, new(), new Tokens(), 0xFD);
                if (create) ex.Raw("COMMIT");
            }
            else if (create) Console.Error.WriteLine($"no schema {schema}: database {name} starts empty");
            LoadBigIds(ex.Conn);
            ex.Close();
        }
        catch
        {
            ex.Close();
            if (create) foreach (var f in new[] { File, File + "-wal", File + "-shm" }) System.IO.File.Delete(f);
            throw;
        }
    }

    public void LoadBigIds(SqliteConnection c)
    {
        var set = new HashSet<string>();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT name, sql FROM sqlite_master WHERE type = 'table' AND sql LIKE '%/*BIGINT*/%'";
        using var r = cmd.ExecuteReader();
        while (r.Read())
            foreach (Match m in Regex.Matches(r.GetString(1), @"(?:""([^""]+)""|(\w+))\s+INTEGER PRIMARY KEY AUTOINCREMENT /\*BIGINT\*/"))
                set.Add((r.GetString(0) + "." + m.Groups[1].Value + m.Groups[2].Value).ToLowerInvariant());
        BigIds = set;
    }

    const string NamePart = @"(?:\[[^\]]*\]|""[^""]*""|\w+)";
    public static string ProcKey(string name) => name.Split('.').Last().Trim().Trim('[', ']', '"');

    /// <summary>CREATE PROCEDURE name [(] @p type [= default] [OUTPUT], ... [)] AS [BEGIN] body [END]: kept in memory.</summary>
    public void AddProc(Sql sql, string st)
    {
        var m = Regex.Match(st, $@"^\s*(?:CREATE|ALTER)\s+PROC(?:EDURE)?\s+((?:{NamePart}\s*\.\s*)*{NamePart})", RegexOptions.IgnoreCase);
        string rest = st[m.Length..];
        int asPos = -1;
        foreach (Match a in Regex.Matches(rest, @"\bAS\b", RegexOptions.IgnoreCase))
            if (rest[..a.Index].Count(c => c == '(') == rest[..a.Index].Count(c => c == ')') && !Regex.IsMatch(rest[..a.Index], @"@\w+\s*$")) { asPos = a.Index; break; }
        if (asPos < 0) throw new SqlError(102, "Incorrect syntax in CREATE PROCEDURE: no AS");
        var p = new Proc();
        string head = rest[..asPos].Trim(), body = rest[(asPos + 2)..].Trim();
        if (head.StartsWith('(') && head.EndsWith(')')) head = head[1..^1];
        foreach (var item in Rewriter.TopSplit(head).Select(x => x.Trim()).Where(x => x.Length > 0))
        {
            var pm = Regex.Match(item, @"^@(\w+)\s+(?:AS\s+)?([\s\S]+?)(?:\s*=\s*([\s\S]+?))?(?:\s+(?:OUTPUT|OUT|READONLY))?$", RegexOptions.IgnoreCase);
            p.Params.Add((pm.Groups[1].Value.ToLowerInvariant(), pm.Groups[2].Value, pm.Groups[3].Success ? sql.Unmask(pm.Groups[3].Value) : null));
        }
        var be = Regex.Match(body, @"^BEGIN\b([\s\S]*)\bEND$", RegexOptions.IgnoreCase);
        p.Body = sql.Unmask(be.Success ? be.Groups[1].Value : body);
        lock (Procs) Procs[ProcKey(m.Groups[1].Value)] = p;
    }
}

/// <summary>The SQLite side of one client connection: runs statements and writes their tokens.</summary>
sealed class Exec
{
    const RegexOptions I = RegexOptions.IgnoreCase;
    public static readonly bool TraceOn = Environment.GetEnvironmentVariable("SQLSTANDIN_TRACE") == "1";
    static long txCounter;
    public readonly SqliteConnection Conn;
    readonly Database db;
    readonly int id;
    public long TxId;
    public volatile bool Attention; // set by the session's reader thread; stops the batch

    public Exec(Database db, int id)
    {
        this.db = db; this.id = id;
        Conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = db.File, Pooling = false, DefaultTimeout = 10 }.ToString());
        Conn.Open();
        Raw("PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000; PRAGMA foreign_keys=ON");
        SqlFunctions.Register(Conn);
    }

    public void Raw(string text) { using var c = Conn.CreateCommand(); c.CommandText = text; c.ExecuteNonQuery(); }
    bool InSqliteTx => SQLitePCL.raw.sqlite3_get_autocommit(Conn.Handle) == 0;
    void Trace(string what, string text) { if (TraceOn) Console.Error.WriteLine($"[{db.Name}#{id}] {what} {text}"); }

    public void Close() { try { if (InSqliteTx) Raw("ROLLBACK"); } catch { } Conn.Dispose(); }

    // ---- transactions (TDS transaction-manager requests and BEGIN TRAN/COMMIT/ROLLBACK in batches)
    public void Begin(Tokens t, int isolation)
    {
        // A BEGIN TRAN inside an open transaction is ignored here, so the next COMMIT ends the
        // whole transaction; SQL Server nests it by raising @@TRANCOUNT and commits only at the
        // outermost COMMIT.
        if (TxId != 0) return;
        Raw(isolation == 4 ? "BEGIN IMMEDIATE" : "BEGIN"); // SERIALIZABLE takes the write lock at once (UPDLOCK/HOLDLOCK readers)
        TxId = Interlocked.Increment(ref txCounter);
        t.EnvBin(8, BitConverter.GetBytes(TxId), Array.Empty<byte>());
    }

    public void Commit(Tokens t)
    {
        if (TxId == 0) throw new SqlError(3902, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
        if (InSqliteTx) Raw("COMMIT");
        t.EnvBin(9, Array.Empty<byte>(), BitConverter.GetBytes(TxId)); TxId = 0;
    }

    public void Rollback(Tokens t)
    {
        // ROLLBACK with no open transaction does nothing here, while SQL Server raises error 3903.
        if (InSqliteTx) Raw("ROLLBACK");
        if (TxId != 0) t?.EnvBin(10, Array.Empty<byte>(), BitConverter.GetBytes(TxId));
        TxId = 0;
    }

    // ---- requests
    public void Rpc(RpcCall c, Tokens t)
    {
        bool ok;
        if (c.Proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            var types = new Dictionary<string, string>();
            if (c.Params.Count > 1 && c.Params[1].Value is string decl)
                foreach (Match m in Regex.Matches(decl, @"@(\w+)\s+(\w+(?:\s*\([^)]*\))?)")) types[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value;
            var vars = new Dictionary<string, Var>();
            foreach (var (n, v) in c.Params.Skip(2))
            {
                string k = n.TrimStart('@').ToLowerInvariant();
                vars[k] = new Var { Value = v, Type = types.GetValueOrDefault(k) };
            }
            ok = Batch(c.Params.Count > 0 ? c.Params[0].Value as string ?? "" : "", vars, t, 0xFF);
        }
        else if (c.Proc.StartsWith('#')) throw new SqlError(50000, $"RPC procedure id {c.Proc} (cursors, prepare) is not supported by the stand-in");
        else ok = CallProc(c.Proc, c.Params, t);
        // Every successful call sends return status 0, and no OUTPUT parameter values are sent
        // back, unlike SQL Server.
        if (ok) t.ReturnStatus(0);
        t.Done(ok ? 1 : 3, 0, 0, 0xFE);
    }

    bool CallProc(string name, List<(string Name, object Value)> args, Tokens t)
    {
        Proc p;
        lock (db.Procs) db.Procs.TryGetValue(Database.ProcKey(name), out p);
        if (p == null) throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var vars = new Dictionary<string, Var>();
        for (int i = 0; i < p.Params.Count; i++)
        {
            var (pn, pt, pd) = p.Params[i];
            int at = args.FindIndex(a => a.Name.TrimStart('@').Equals(pn, StringComparison.OrdinalIgnoreCase));
            // A parameter that is neither passed nor defaulted gets null here, and arguments
            // naming no declared parameter are ignored; SQL Server raises errors 201 and 8145 for
            // these.
            object v = at >= 0 ? args[at].Value : i < args.Count && args[i].Name == "" ? args[i].Value : pd != null ? DefaultValue(pd, vars) : null;
            vars[pn] = new Var { Value = Coerce(v, pt), Type = pt };
        }
        Trace("exec", name);
        return Batch(p.Body, vars, t, 0xFF);
    }

    object DefaultValue(string expr, Dictionary<string, Var> vars) { var ps = new Sql(); return Scalar(ps, "SELECT " + ps.Mask(expr), vars); }

    /// <summary>Runs each statement of a batch; on an error writes ERROR and DONE(error) and stops.</summary>
    public bool Batch(string text, Dictionary<string, Var> vars, Tokens t, int doneToken)
    {
        var sql = new Sql();
        foreach (var st in Sql.Split(sql.Mask(text)))
        {
            if (Attention) return false;
            try { Statement(sql, st, vars, t, doneToken); }
            catch (Exception e)
            {
                var (n, msg) = ErrorOf(e);
                Trace("error", $"{n} {msg}");
                t.Error(n, msg); t.Done(3, 0, 0, doneToken);
                return false;
            }
        }
        return true;
    }

    public static (int, string) ErrorOf(Exception e) => e switch
    {
        SqlError s => (s.Number, s.Message),
        SqliteException x when x.SqliteErrorCode == 19 => x.SqliteExtendedErrorCode switch
        {
            1299 => (515, "Cannot insert the value NULL. " + x.Message),
            787 or 275 => (547, "The statement conflicted with a constraint. " + x.Message),
            _ => (2627, "Violation of PRIMARY KEY or UNIQUE KEY constraint. " + x.Message),
        },
        SqliteException x when x.Message.Contains("no such table") => (208, "Invalid object name: " + x.Message),
        SqliteException x when x.Message.Contains("no such column") => (207, "Invalid column name: " + x.Message),
        SqliteException x when x.Message.Contains("syntax error") || x.Message.Contains("incomplete input") => (102, "Incorrect syntax: " + x.Message),
        _ => (50000, e.Message),
    };

    Var V(Dictionary<string, Var> vars, string name) =>
        vars.GetValueOrDefault(name.ToLowerInvariant()) ?? throw new SqlError(137, $"Must declare the scalar variable \"@{name}\".");

    /// <summary>Runs one masked statement: variables, procedures and transactions here, everything else on SQLite.</summary>
    public void Statement(Sql sql, string st, Dictionary<string, Var> vars, Tokens t, int doneToken)
    {
        Match m;
        bool Is(string rx) => (m = Regex.Match(st, rx, I)).Success;
        int done = 1, cmd = 0; long count = 0;
        Trace("<<", sql.Unmask(st));
        if (Is(@"^DECLARE\s+([\s\S]+)$"))
            foreach (var d in Rewriter.TopSplit(m.Groups[1].Value))
            {
                var dm = Regex.Match(d.Trim(), @"^@(\w+)\s+(?:AS\s+)?([\s\S]+?)(?:\s*=\s*([\s\S]+))?$", I);
                // Table variables (DECLARE @t TABLE) are refused with error 50000, though SQL
                // Server supports them.
                if (!dm.Success || Regex.IsMatch(dm.Groups[2].Value, @"^TABLE\b", I)) throw new SqlError(50000, "DECLARE form not supported by the stand-in: " + d.Trim());
                var v = vars[dm.Groups[1].Value.ToLowerInvariant()] = new Var { Type = dm.Groups[2].Value.Trim() };
                if (dm.Groups[3].Success) v.Value = Coerce(Scalar(sql, "SELECT " + dm.Groups[3].Value, vars), v.Type);
            }
        else if (Is(@"^SET\s+@(\w+)\s*=\s*([\s\S]+)$")) { var v = V(vars, m.Groups[1].Value); v.Value = Coerce(Scalar(sql, "SELECT " + m.Groups[2].Value, vars), v.Type); }
        else if (Is(@"^(?:SET|USE|PRINT)\b")) { } // SET NOCOUNT/ANSI_*/XACT_ABORT..., USE, PRINT: nothing to do
        else if (Is(@"^SELECT\s+@\w+\s*=(?!=)"))
        {
            int end = Rewriter.SelectListEnd(st, 6);
            var items = Rewriter.TopSplit(st[6..end]).Select(x => Regex.Match(x, @"^\s*@(\w+)\s*=\s*([\s\S]+)$")).ToList();
            var r = Run(sql, "SELECT " + string.Join(", ", items.Select(x => x.Groups[2].Value)) + " " + st[end..], vars);
            for (int i = 0; i < items.Count && r.Rows.Count > 0; i++) { var v = V(vars, items[i].Groups[1].Value); v.Value = Coerce(r.Rows[^1][i], v.Type); }
            (done, cmd, count) = (0x11, 0xC1, r.Rows.Count);
        }
        else if (Rewriter.IsCreateProc(st)) db.AddProc(sql, st);
        else if (Is(@"^BEGIN\s+TRAN(?:SACTION)?\b")) Begin(t, 0);
        else if (Is(@"^COMMIT(?:\s+(?:TRAN|TRANSACTION|WORK)\b.*)?$")) Commit(t);
        else if (Is(@"^ROLLBACK(?:\s+(?:TRAN|TRANSACTION|WORK)\b.*)?$")) Rollback(t);
        else
        {
            var r = Run(sql, st, vars);
            cmd = Regex.Match(st, @"^\w+").Value.ToUpperInvariant() switch { "SELECT" or "WITH" => 0xC1, "INSERT" => 0xC3, "DELETE" => 0xC4, "UPDATE" => 0xC5, _ => 0 };
            if (r.Cols != null)
            {
                t.ColMetadata(r.Cols);
                foreach (var row in r.Rows) { t.B(0xD1); for (int i = 0; i < row.Length; i++) t.Value(r.Cols[i].Kind, ToKind(r.Cols[i].Kind, row[i])); }
            }
            if (cmd != 0) (done, count) = (0x11, r.Cols != null ? r.Rows.Count : r.Affected);
        }
        t.Done(done, cmd, count, doneToken);
    }

    sealed class Result { public List<(string Name, Col Kind)> Cols; public readonly List<object[]> Rows = new(); public int Affected; }

    object Scalar(Sql sql, string st, Dictionary<string, Var> vars) { var r = Run(sql, st, vars); return r.Rows.Count > 0 ? r.Rows[0][0] : null; }

    /// <summary>Rewrites and runs one statement on SQLite, reading its rows and typing its columns.</summary>
    Result Run(Sql sql, string st, Dictionary<string, Var> vars)
    {
        string text = sql.Unmask(Rewriter.Rewrite(sql, st, out var hints));
        Trace(">>", text);
        using var cmd = Conn.CreateCommand();
        cmd.CommandText = text;
        foreach (var (k, v) in vars) cmd.Parameters.AddWithValue("@" + k, v.Value ?? DBNull.Value);
        using var rd = cmd.ExecuteReader();
        var res = new Result();
        int n = rd.FieldCount;
        if (n == 0) { res.Affected = rd.RecordsAffected; if (Regex.IsMatch(st, @"^CREATE\s+TABLE", I)) db.LoadBigIds(Conn); return res; }
        var decl = Enumerable.Range(0, n).Select(rd.GetDataTypeName).ToArray();
        System.Data.DataTable schema = null;
        if (decl.Contains("INTEGER")) try { schema = rd.GetSchemaTable(); } catch { }
        while (rd.Read()) { var row = new object[n]; rd.GetValues(row); res.Rows.Add(row); }
        if (hints != null && hints.Length != n) hints = null;
        res.Cols = new();
        for (int i = 0; i < n; i++)
        {
            string h = hints?[i];
            if (h != null && h.StartsWith('@')) h = vars.GetValueOrDefault(h[1..])?.Type;
            Col? k = Map(h);
            if (k == null && decl[i] == "INTEGER" && schema != null && schema.Rows[i]["BaseColumnName"] is string bc && bc.Length > 0)
                k = db.BigIds.Contains((schema.Rows[i]["BaseTableName"] + "." + bc).ToLowerInvariant()) ? Col.Int8 : Col.Int4;
            else if (k == null && decl[i] is not ("INTEGER" or "BLOB")) k = Map(decl[i]);
            // A column with no hint or usable declared type is typed from its first non-null
            // value, and a column holding only nulls becomes text; SQL Server reports the type
            // derived from the query instead.
            k ??= res.Rows.Select(r => r[i]).FirstOrDefault(v => v is not DBNull) switch { long => Col.Int8, double => Col.Float, byte[] => Col.Bin, _ => Col.Text };
            res.Cols.Add((rd.GetName(i), k.Value));
        }
        return res;
    }

    /// <summary>
    /// decimal, numeric, money and smallmoney map to Col.Float, so their values become double
    /// rather than staying exact as in SQL Server.
    /// </summary>
    static Col? Map(string type) => string.IsNullOrWhiteSpace(type) ? null : Regex.Match(type, @"\w+").Value.ToLowerInvariant() switch
    {
        "int" or "integer" or "smallint" or "tinyint" => Col.Int4,
        "bigint" => Col.Int8,
        "bit" => Col.Bit,
        "decimal" or "numeric" or "money" or "smallmoney" or "float" or "real" or "double" => Col.Float,
        "date" or "datetime" or "datetime2" or "smalldatetime" or "datetimeoffset" => Col.Date,
        "time" => Col.Time,
        "char" or "varchar" or "nchar" or "nvarchar" or "text" or "ntext" or "xml" or "uniqueidentifier" or "sysname" => Col.Text,
        "binary" or "varbinary" or "image" or "blob" => Col.Bin,
        _ => null,
    };

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>SQLite value → the CLR value that Tokens.Value writes for the column kind.</summary>
    static object ToKind(Col k, object v)
    {
        if (v is null or DBNull) return null;
        return k switch
        {
            Col.Int4 => v is string s4 ? int.Parse(s4.Trim(), Inv) : checked((int)System.Convert.ToInt64(v, Inv)),
            Col.Int8 => v is string s8 ? long.Parse(s8.Trim(), Inv) : System.Convert.ToInt64(v, Inv),
            Col.Bit => v switch { long l => l != 0, double d => d != 0, string s => s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase), _ => false },
            Col.Float => System.Convert.ToDouble(v, Inv),
            Col.Date => v is string ds ? DateTime.Parse(ds, Inv) : throw new FormatException($"'{v}' is not a date"),
            Col.Time => TimeSpan.Parse(System.Convert.ToString(v, Inv), Inv),
            Col.Text => v is byte[] b ? Encoding.UTF8.GetString(b) : System.Convert.ToString(v, Inv),
            _ => v as byte[] ?? Encoding.UTF8.GetBytes(System.Convert.ToString(v, Inv)),
        };
    }

    /// <summary>A value assigned to a variable or parameter of a declared T-SQL type, in SQLite form.</summary>
    static object Coerce(object v, string type)
    {
        if (v is null or DBNull) return null;
        // Variables declared tinyint, smallint or int take any 64-bit value here, while SQL Server
        // raises an arithmetic overflow when a value does not fit the declared type.
        return Map(type) switch
        {
            Col.Int4 or Col.Int8 => v is double d ? (long)Math.Truncate(d) : v is string s ? long.Parse(s.Trim(), Inv) : v is long ? v : System.Convert.ToInt64(v, Inv),
            Col.Bit => (bool)ToKind(Col.Bit, v) ? 1L : 0L,
            Col.Float => System.Convert.ToDouble(v, Inv),
            Col.Text => v is byte[] ? v : System.Convert.ToString(v, Inv),
            Col.Date => v is string s && DateTime.TryParse(s, Inv, DateTimeStyles.None, out var dt) ? SqlStandIn.Rpc.DateText(dt) : v,
            Col.Time => v is string s && TimeSpan.TryParse(s, Inv, out var ts) ? ts.ToString("hh\\:mm\\:ss\\.fffffff", Inv) : v,
            _ => v,
        };
    }
}
