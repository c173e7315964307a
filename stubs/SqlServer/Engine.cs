// Stand-in for Microsoft SQL Server used for development and tests (not a product):
// databases (one SQLite file each, built from the T-SQL schema script), sessions, and the
// execution of T-SQL batches, RPCs (sp_executesql, stored procedures) and bulk loads.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class Var { public ST T; public object V; }

/// <summary>A variable scope: one batch, one sp_executesql call, or one procedure call.</summary>
public sealed class Frame(Session s)
{
    public readonly Session S = s;
    public readonly Dictionary<string, Var> Vars = new(StringComparer.OrdinalIgnoreCase);
    public object ScopeIdentity;
    public Var Get(string name) => Vars.GetValueOrDefault(name);
}

public sealed class Session
{
    static int nextSpid = 51;
    public readonly int Spid = Interlocked.Increment(ref nextSpid);
    public Db Db;
    public long RowCount; public object Identity;
    public bool NoCount, FmtOnly; public string IdentityInsert;
    public (TableMeta Table, bool KeepNulls)? PendingBulk;
    public void Reset() { NoCount = FmtOnly = false; IdentityInsert = null; PendingBulk = null; RowCount = 0; Identity = null; }
}

/// <summary>One database: a SQLite file plus the SQL Server metadata (column types, identity, defaults, routines).</summary>
public sealed class Db
{
    public readonly string Name; public readonly SqliteConnection C; public readonly object Lock = new();
    readonly Dictionary<string, TableMeta> tables = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, (string Kind, string Text)> routines = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, TSqlFragment> parsed = new(StringComparer.OrdinalIgnoreCase);
    static readonly Dictionary<string, Db> open = new(StringComparer.OrdinalIgnoreCase);
    public static string DataDir, SchemaPath;

    Db(string name, string path)
    {
        Name = name;
        C = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        C.Open();
        Fn.Register(C);
        foreach (var sql in new[] { "PRAGMA journal_mode=WAL", "PRAGMA synchronous=OFF", "PRAGMA foreign_keys=OFF",
            "CREATE TABLE IF NOT EXISTS __tsql_info(key TEXT PRIMARY KEY, value TEXT)",
            "CREATE TABLE IF NOT EXISTS __tsql_objects(name TEXT PRIMARY KEY COLLATE NOCASE, kind TEXT, def TEXT)",
            "CREATE TABLE IF NOT EXISTS __tsql_columns(tbl TEXT COLLATE NOCASE, ord INT, name TEXT, type TEXT, len INT, p INT, s INT, ident INT, nn INT, dflt TEXT)" })
            Run(sql);
    }

    /// <summary>Opens (creating it from the schema script on first use, or when the script changed) the database of that name.</summary>
    public static Db Get(string name)
    {
        if (string.IsNullOrEmpty(name)) name = "master";
        lock (open)
        {
            if (open.TryGetValue(name, out var db)) return db;
            var file = Path.Combine(DataDir, Regex.Replace(name, @"[^\w.-]", "_") + ".sqlite");
            var text = File.Exists(SchemaPath) ? File.ReadAllText(SchemaPath) : "";
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
            if (File.Exists(file))
            {
                db = new Db(name, file);
                if (db.Scalar("SELECT value FROM __tsql_info WHERE key='schema'") as string == hash) { db.Load(); return open[name] = db; }
                Log($"database {name}: schema script changed, rebuilding {file}");
                db.C.Close(); db.C.Dispose(); SqliteConnection.ClearAllPools();
                foreach (var ext in new[] { "", "-wal", "-shm" }) File.Delete(file + ext);
            }
            db = new Db(name, file);
            if (text.Length == 0) Log($"database {name}: no schema script at {SchemaPath}, created empty");
            else db.RunScript(text);
            db.Run($"INSERT OR REPLACE INTO __tsql_info VALUES('schema', '{hash}')");
            return open[name] = db;
        }
    }
    public static void Log(string s) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff ") + s);

    void RunScript(string text)
    {
        var s = new Session { Db = this, NoCount = true };
        int line = 1, errors = 0, count = 0;
        var batches = Regex.Split(text, @"^[ \t]*GO[ \t]*(?:--[^\r\n]*)?\r?$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        lock (Lock)
        {
            Run("BEGIN");
            foreach (var b in batches)
            {
                var w = new TokenWriter();
                var ex = new Exec(s, w);
                if (!string.IsNullOrWhiteSpace(b)) { count++; if (!ex.Batch(b, line - 1, true)) errors++; }
                line += b.Count(ch => ch == '\n');
            }
            Run("COMMIT");
        }
        Log($"database {Name}: schema script ran, {count} batches, {errors} with errors");
    }

    void Load()
    {
        foreach (var r in Rows("SELECT name, kind, def FROM __tsql_objects"))
        {
            var (name, kind) = ((string)r[0], (string)r[1]);
            if (kind is "U" or "V") tables[name] = new TableMeta { Name = name, IsView = kind == "V" };
            else routines[name] = (kind, (string)r[2]);
        }
        foreach (var r in Rows("SELECT tbl, name, type, len, p, s, ident, nn, dflt FROM __tsql_columns ORDER BY tbl, ord"))
            if (tables.TryGetValue((string)r[0], out var t))
                t.Cols.Add(new Col((string)r[1], new ST(Enum.Parse<K>((string)r[2]), (int)(long)r[3], (byte)(long)r[4], (byte)(long)r[5]))
                { Identity = (long)r[6] != 0, NotNull = (long)r[7] != 0, Default = r[8] as string });
    }

    public TableMeta Table(string n) => tables.GetValueOrDefault(n);
    public bool ObjectExists(string n) => tables.ContainsKey(n) || routines.ContainsKey(n);
    public void AddTable(TableMeta t)
    {
        tables[t.Name] = t;
        Run("DELETE FROM __tsql_columns WHERE tbl=@t", ("@t", t.Name));
        Run("INSERT OR REPLACE INTO __tsql_objects VALUES(@t, @k, NULL)", ("@t", t.Name), ("@k", t.IsView ? "V" : "U"));
        for (int i = 0; i < t.Cols.Count; i++)
        {
            var c = t.Cols[i];
            Run("INSERT INTO __tsql_columns VALUES(@t,@o,@n,@ty,@l,@p,@s,@i,@nn,@d)", ("@t", t.Name), ("@o", i), ("@n", c.Name), ("@ty", c.T.K.ToString()),
                ("@l", c.T.Len), ("@p", (int)c.T.P), ("@s", (int)c.T.S), ("@i", c.Identity ? 1 : 0), ("@nn", c.NotNull ? 1 : 0), ("@d", c.Default));
        }
    }
    public void AddRoutine(string name, string kind, string text)
    {
        routines[name] = (kind, text); parsed.Remove(name);
        Run("INSERT OR REPLACE INTO __tsql_objects VALUES(@n, @k, @d)", ("@n", name), ("@k", kind), ("@d", text));
    }
    public void Drop(string name)
    {
        tables.Remove(name); routines.Remove(name); parsed.Remove(name);
        Run("DELETE FROM __tsql_objects WHERE name=@n", ("@n", name));
        Run("DELETE FROM __tsql_columns WHERE tbl=@n", ("@n", name));
    }
    T Routine<T>(string name, string kind) where T : TSqlFragment
    {
        if (!routines.TryGetValue(name, out var r) || r.Kind != kind) return null;
        if (!parsed.TryGetValue(name, out var f))
        {
            var frag = new TSql170Parser(true).Parse(new StringReader(r.Text), out var errs);
            parsed[name] = f = frag;
        }
        T found = null;
        f.Accept(new Finder<T>(x => found ??= x));
        return found;
    }
    sealed class Finder<T>(Action<T> a) : TSqlFragmentVisitor where T : TSqlFragment { public override void Visit(TSqlFragment n) { if (n is T t) a(t); } }
    public ProcedureStatementBody Proc(string n) => Routine<ProcedureStatementBody>(n, "P");
    public FunctionStatementBody Function(string n) => Routine<FunctionStatementBody>(n, "F");

    public void Run(string sql, params (string, object)[] ps)
    {
        using var cmd = C.CreateCommand(); cmd.CommandText = sql;
        foreach (var (n, v) in ps) cmd.Parameters.AddWithValue(n, v ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }
    public object Scalar(string sql) { using var cmd = C.CreateCommand(); cmd.CommandText = sql; var v = cmd.ExecuteScalar(); return v is DBNull ? null : v; }
    public List<object[]> Rows(string sql, IEnumerable<SqliteParameter> ps = null)
    {
        using var cmd = C.CreateCommand(); cmd.CommandText = sql;
        if (ps != null) foreach (var p in ps) cmd.Parameters.Add(p);
        using var r = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (r.Read()) { var row = new object[r.FieldCount]; r.GetValues(row); for (int i = 0; i < row.Length; i++) if (row[i] is DBNull) row[i] = null; rows.Add(row); }
        return rows;
    }
    public int NonQuery(string sql, IEnumerable<SqliteParameter> ps)
    {
        using var cmd = C.CreateCommand(); cmd.CommandText = sql;
        foreach (var p in ps) cmd.Parameters.Add(p);
        return cmd.ExecuteNonQuery();
    }
}

/// <summary>Executes one client request (batch, RPC or bulk load), writing the response tokens.</summary>
public sealed class Exec(Session s, TokenWriter w)
{
    enum Flow { Normal, Break, Continue, Return }
    Db D => s.Db;
    bool inProc; int? returnValue;
    public static bool Verbose;

    // ---------------- entry points ----------------
    /// <summary>A SQL batch. Returns false when it ended with an error.</summary>
    public bool Batch(string text, int lineOffset = 0, bool schema = false)
    {
        try
        {
            var m = Regex.Match(text, @"^\s*insert\s+bulk\s+(.+?)\s*\(", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (m.Success)
            {
                var tn = m.Groups[1].Value.Split('.')[^1].Trim('[', ']', '"');
                var t = D.Table(tn) ?? throw new SqlError(208, $"Invalid object name '{tn}'.");
                s.PendingBulk = (t, Regex.IsMatch(text, @"with\s*\(.*KEEP_NULLS", RegexOptions.IgnoreCase | RegexOptions.Singleline));
                w.Done(0xFD, 0); return true;
            }
            var stmts = Parse(text);
            // The database lock is held for the whole request, so sessions on one database run
            // their requests one after another. SQL Server runs sessions concurrently under row
            // and table locks.
            lock (D.Lock) Transact(() => Run(stmts, new Frame(s)));
            w.Done(0xFD, 0);
            return true;
        }
        catch (Exception e) { Fail(e, 0xFD, schema ? lineOffset : 0); return false; }
    }

    static List<TSqlStatement> Parse(string text)
    {
        var frag = (TSqlScript)new TSql170Parser(true).Parse(new StringReader(text), out var errs);
        if (errs.Count > 0) throw new SqlError(102, $"Incorrect syntax near line {errs[0].Line}: {errs[0].Message}", 15);
        return frag.Batches.SelectMany(b => b.Statements).ToList();
    }

    /// <summary>Runs a request inside one SQLite transaction (for speed); statements that succeeded stay, as in SQL Server without XACT_ABORT.</summary>
    void Transact(Action a)
    {
        bool own = SQLitePCL.raw.sqlite3_get_autocommit(D.C.Handle) != 0;
        if (own) D.Run("BEGIN");
        try { a(); }
        finally { if (own && SQLitePCL.raw.sqlite3_get_autocommit(D.C.Handle) == 0) D.Run("COMMIT"); }
    }

    void Fail(Exception e, byte doneToken, int lineOffset = 0)
    {
        var err = Map(e);
        if (lineOffset > 0 || Verbose) Db.Log($"error {err.Number}: {err.Message}" + (lineOffset > 0 ? $" (schema batch starting at line {lineOffset + 1})" : ""));
        if (e is not SqlError and not SqliteException) Db.Log("internal error: " + e);
        w.Error(err);
        w.Done(doneToken, TokenWriter.DoneError);
    }
    static SqlError Map(Exception e)
    {
        if (e is SqlError se) return se;
        if (e is SqliteException sx)
        {
            var last = SqlError.Last;
            if (last != null && sx.Message.Contains(last.Message)) return last;
            var m = Regex.Match(sx.Message, @"SQLite Error \d+: '(.*)'\.?$", RegexOptions.Singleline);
            var msg = m.Success ? m.Groups[1].Value : sx.Message;
            if ((m = Regex.Match(msg, @"^no such table: (?:main\.)?(.*)$")).Success) return new SqlError(208, $"Invalid object name '{m.Groups[1].Value}'.");
            if ((m = Regex.Match(msg, @"^no such column: (.*)$")).Success) return new SqlError(207, $"Invalid column name '{m.Groups[1].Value.Split('.')[^1]}'.");
            // Any SQLite UNIQUE failure, including one on a UNIQUE constraint, becomes error 2627
            // naming PK_<table>. SQL Server reports a UNIQUE KEY violation with the constraint's
            // real name in that case.
            if ((m = Regex.Match(msg, @"^UNIQUE constraint failed: (\w+)\.")).Success)
                return new SqlError(2627, $"Violation of PRIMARY KEY constraint 'PK_{m.Groups[1].Value}'. Cannot insert duplicate key in object 'dbo.{m.Groups[1].Value}'.", 14);
            if ((m = Regex.Match(msg, @"^NOT NULL constraint failed: (\w+)\.(\w+)")).Success)
                return new SqlError(515, $"Cannot insert the value NULL into column '{m.Groups[2].Value}', table 'dbo.{m.Groups[1].Value}'; column does not allow nulls. INSERT fails.");
            return new SqlError(50000, "SQLite: " + msg);
        }
        return new SqlError(50000, e.GetType().Name + ": " + e.Message);
    }

    /// <summary>An RPC request: sp_executesql (ProcID 10) or a stored procedure by name.</summary>
    public void Rpc(byte[] data)
    {
        var r = new Reader(data);
        r.Pos = (int)r.U32(); // skip ALL_HEADERS
        try
        {
            while (!r.End)
            {
                int nl = r.U16();
                // Only ProcID 10 is recognised. Other ProcIDs that SQL Server accepts, such as
                // sp_prepare or sp_execute, are looked up as a procedure named "unsupported
                // procid" and so fail as a missing procedure.
                var name = nl == 0xFFFF ? (r.U16() == 10 ? "sp_executesql" : "unsupported procid") : r.Ucs2(nl);
                r.U16(); // option flags
                var args = new List<(string Name, bool Out, TypeInfo T, object V)>();
                while (!r.End && data[r.Pos] is not (0xFF or 0x80 or 0xFE))
                {
                    var pn = r.BVarChar(); var st = r.U8(); var ti = TokenWriter.ReadTypeInfo(r);
                    args.Add((Norm(pn), (st & 1) != 0, ti, TokenWriter.ReadValue(r, ti, true)));
                }
                if (!r.End) r.U8(); // separator of batched RPCs
                Call(name.Split('.')[^1].Trim('[', ']'), args);
            }
        }
        catch (Exception e) { Fail(e, 0xFE); } // unreadable request
    }

    void Call(string proc, List<(string Name, bool Out, TypeInfo T, object V)> args)
    {
        if (Verbose) Db.Log($"[{s.Spid}] rpc {proc}: " + string.Join(", ", args.Select(a => $"{a.Name}={a.V}")));
        else Db.Log($"[{s.Spid}] rpc {proc}" + (args.Count > 0 && proc == "sp_executesql" ? ": " + Short(args[0].V as string ?? "") : ""));
        try
        {
            inProc = true;
            lock (D.Lock) Transact(() =>
            {
                Dictionary<string, Var> outs;
                if (proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    var f = new Frame(s);
                    // The first two arguments, the statement and the parameter definitions, are
                    // skipped, and the definitions are never read. Each variable therefore keeps
                    // the type the client sent, whereas SQL Server converts it to the type
                    // declared in the definitions.
                    foreach (var a in args.Skip(2)) f.Vars[a.Name] = new Var { T = a.T.St, V = a.T.St.ToStorage(a.V) };
                    Run(Parse((string)args[0].V), f);
                    w.U8(0x79); w.I32(0);
                    outs = f.Vars;
                }
                else outs = CallProc(proc, args.Select(a => (a.Name, a.Out, (Func<Frame, Var>)(_ => new Var { T = a.T.St, V = a.T.St.ToStorage(a.V) }))).ToList(), null);
                for (int i = 0; i < args.Count; i++) // RETURNVALUE tokens for OUTPUT parameters
                    if (args[i].Out && outs.TryGetValue(args[i].Name, out var v))
                    {
                        w.U8(0xAC); w.U16(i); w.BVarChar(args[i].Name); w.U8(1); w.U32(0); w.U16(0x01 | 0x04);
                        var t = v.T.K is K.Unknown or K.Null ? ST.NVarMax : v.T;
                        w.TypeInfoOut(t); w.Value(t, t.ToClr(v.V));
                    }
            });
            w.Done(0xFE, 0);
        }
        catch (Exception e) { Fail(e, 0xFE); }
    }
    public static string Short(string s) { s = Regex.Replace(s.Trim(), @"\s+", " "); return s.Length > 160 ? s[..160] + "..." : s; }
    static string Norm(string n) => string.IsNullOrEmpty(n) ? n : n.StartsWith('@') ? n : "@" + n;

    /// <summary>A BULK_LOAD message following "insert bulk": column metadata, rows, DONE.</summary>
    public void Bulk(byte[] data)
    {
        try
        {
            var (table, keepNulls) = s.PendingBulk ?? throw new SqlError(4804, "The bulk load has no preceding insert bulk statement.");
            s.PendingBulk = null;
            var r = new Reader(data);
            if (r.U8() != 0x81) throw new SqlError(4804, "Bulk load data does not start with column metadata.");
            int n = r.U16(); var tis = new TypeInfo[n]; var cols = new Col[n];
            for (int i = 0; i < n; i++)
            {
                r.U32(); r.U16(); tis[i] = TokenWriter.ReadTypeInfo(r);
                if (tis[i].Tds is 0x22 or 0x23 or 0x63) { int parts = r.U8(); for (int k = 0; k < parts; k++) r.Ucs2(r.U16()); }
                var cn = r.BVarChar();
                cols[i] = table.Find(cn) ?? throw new SqlError(207, $"Invalid column name '{cn}'.");
            }
            int count = 0;
            lock (D.Lock) Transact(() =>
            {
                var cache = new Dictionary<string, SqliteCommand>();
                try
                {
                    while (!r.End)
                    {
                        var tok = r.U8();
                        if (tok == 0xFD || tok == 0xFE || tok == 0xFF) break;
                        if (tok != 0xD1) throw new SqlError(4804, $"Unexpected token 0x{tok:X2} in bulk load data.");
                        var vals = new object[n];
                        for (int i = 0; i < n; i++) vals[i] = cols[i].T.ToStorage(TokenWriter.ReadValue(r, tis[i]));
                        var use = Enumerable.Range(0, n).Where(i => keepNulls || vals[i] != null || cols[i].Default == null).ToList();
                        var key = string.Join(",", use);
                        if (!cache.TryGetValue(key, out var cmd))
                        {
                            var insCols = use.Select(i => cols[i]).ToList();
                            var defs = table.Cols.Where(c => c.Default != null && !insCols.Contains(c)).ToList();
                            cmd = D.C.CreateCommand();
                            cmd.CommandText = "INSERT INTO " + Translator.Q(table.Name) + " (" + string.Join(", ", insCols.Concat(defs).Select(c => Translator.Q(c.Name)))
                                + ") VALUES (" + string.Join(", ", use.Select(i => "@b" + i).Concat(defs.Select(c => c.Default))) + ")";
                            foreach (var i in use) cmd.Parameters.Add(new SqliteParameter("@b" + i, null));
                            cache[key] = cmd;
                        }
                        foreach (var i in use) cmd.Parameters["@b" + i].Value = vals[i] ?? DBNull.Value;
                        cmd.ExecuteNonQuery(); count++;
                    }
                }
                finally { foreach (var c in cache.Values) c.Dispose(); }
            });
            if (Verbose) Db.Log($"bulk load {table.Name}: {count} rows");
            w.Done(0xFD, TokenWriter.DoneCount, count);
        }
        catch (Exception e) { Fail(e, 0xFD); }
    }

    // ---------------- statements ----------------
    Flow Run(IList<TSqlStatement> stmts, Frame f)
    {
        foreach (var st in stmts)
        {
            SqlError.Last = null;
            var fl = Stmt(st, f);
            if (fl != Flow.Normal) return fl;
        }
        return Flow.Normal;
    }

    /// <summary>DONE/DONEINPROC after a statement; curCmd tells SqlClient whether the count is rows affected (INSERT 0xC3, DELETE 0xC4, UPDATE 0xC5) or selected (0xC1).</summary>
    void Done(long count, int curCmd = 0xC1)
    {
        s.RowCount = count;
        w.Done(inProc ? (byte)0xFF : (byte)0xFD, TokenWriter.DoneMore | (!s.NoCount ? TokenWriter.DoneCount : 0), count, curCmd);
    }

    object Eval(ScalarExpression e, ST t, Frame f)
    {
        var tr = new Translator(D, f);
        var x = tr.E(e);
        var rows = D.Rows("SELECT " + (t == null ? x.Sql : tr.Coerce(x, t)), tr.Params);
        var v = rows.Count > 0 ? rows[0][0] : null;
        return t == null ? v : t.ToStorage(v);
    }
    void Assign(Frame f, string name, AssignmentKind kind, ScalarExpression e)
    {
        var v = f.Get(name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        var tr = new Translator(D, f);
        v.V = v.T.ToStorage(D.Rows("SELECT " + tr.Coerce(tr.AssignExpr(name, kind, e), v.T), tr.Params)[0][0]);
    }
    bool Test(BooleanExpression b, Frame f)
    {
        var tr = new Translator(D, f);
        var rows = D.Rows("SELECT CASE WHEN " + tr.B(b) + " THEN 1 ELSE 0 END", tr.Params);
        return rows.Count > 0 && Convert.ToInt64(rows[0][0]) == 1;
    }

    Flow Stmt(TSqlStatement st, Frame f)
    {
        if (Verbose) Db.Log("  " + st.GetType().Name + " line " + st.StartLine);
        switch (st)
        {
            case SelectStatement sel: Select(sel, f); return Flow.Normal;
            case InsertStatement ins:
                {
                    var tr = new Translator(D, f);
                    var (sql, meta, explicitId) = tr.Insert(ins.InsertSpecification);
                    if (explicitId && !meta.Name.Equals(s.IdentityInsert, StringComparison.OrdinalIgnoreCase))
                        throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{meta.Name}' when IDENTITY_INSERT is set to OFF.");
                    var n = D.NonQuery(sql, tr.Params);
                    if (meta.IdentityCol != null && n > 0) s.Identity = f.ScopeIdentity = D.Scalar("SELECT last_insert_rowid()");
                    Done(n, 0xC3);
                    return Flow.Normal;
                }
            case UpdateStatement up:
                {
                    var tr = new Translator(D, f);
                    var (sql, meta, vars) = tr.Update(up.UpdateSpecification);
                    long n = sql.StartsWith("SELECT") ? Convert.ToInt64(D.Rows(sql, tr.Params)[0][0]) : D.NonQuery(sql, tr.Params);
                    if (n > 0) foreach (var (vn, e, kind) in vars) Assign(f, vn, kind, e); // UPDATE ... SET @v = expr: set when rows were updated
                    Done(n, 0xC5);
                    return Flow.Normal;
                }
            case DeleteStatement del:
                {
                    var tr = new Translator(D, f);
                    Done(D.NonQuery(tr.Delete(del.DeleteSpecification), tr.Params), 0xC4);
                    return Flow.Normal;
                }
            case DeclareVariableStatement dv:
                foreach (var d in dv.Declarations)
                {
                    var t = ST.FromDataType(d.DataType);
                    f.Vars[d.VariableName.Value] = new Var { T = t, V = d.Value != null ? Eval(d.Value, t, f) : null };
                }
                return Flow.Normal;
            case SetVariableStatement sv: Assign(f, sv.Variable.Name, sv.AssignmentKind, sv.Expression); return Flow.Normal;
            case PredicateSetStatement ps:
                if (ps.Options.HasFlag(SetOptions.NoCount)) s.NoCount = ps.IsOn;
                if (ps.Options.HasFlag(SetOptions.FmtOnly)) s.FmtOnly = ps.IsOn;
                return Flow.Normal;
            case SetIdentityInsertStatement si:
                {
                    var tn = si.Table.BaseIdentifier.Value;
                    var t = D.Table(tn) ?? throw new SqlError(208, $"Invalid object name '{tn}'.");
                    if (t.IdentityCol == null) throw new SqlError(8106, $"Table '{t.Name}' does not have the identity property. Cannot perform SET operation.");
                    s.IdentityInsert = si.IsOn ? t.Name : null;
                    return Flow.Normal;
                }
            case SetCommandStatement: return Flow.Normal; // SET DATEFORMAT etc.: dates are read in any common form
            case IfStatement ifs:
                if (Test(ifs.Predicate, f)) return Stmt(ifs.ThenStatement, f);
                return ifs.ElseStatement != null ? Stmt(ifs.ElseStatement, f) : Flow.Normal;
            case WhileStatement ws:
                while (Test(ws.Predicate, f))
                {
                    var fl = Stmt(ws.Statement, f);
                    if (fl == Flow.Break) break;
                    if (fl == Flow.Return) return fl;
                }
                return Flow.Normal;
            case BeginEndBlockStatement be: return Run(be.StatementList.Statements, f);
            case BreakStatement: return Flow.Break;
            case ContinueStatement: return Flow.Continue;
            case ReturnStatement rs:
                if (rs.Expression != null) returnValue = (int)(long)Eval(rs.Expression, ST.Int, f);
                return Flow.Return;
            case ExecuteStatement ex: ExecStatement(ex, f); return Flow.Normal;
            default: Ddl(st); return Flow.Normal;
        }
    }

    void Select(SelectStatement sel, Frame f)
    {
        // SQL Server creates the target table from the result of SELECT INTO; here every such
        // statement fails with error 50000.
        if (sel.Into != null) throw new SqlError(50000, "SELECT INTO is not supported by the SQL Server stand-in.");
        var assigns = new List<(string Var, int Ord)>();
        var tr = new Translator(D, f);
        var (sql, cols) = tr.Select(sel, assigns);
        if (assigns.Count > 0)
        {
            var vars = assigns.Select(a => f.Get(a.Var) ?? throw new SqlError(137, $"Must declare the scalar variable \"{a.Var}\".")).ToList();
            var rows = D.Rows(sql, tr.Params);
            foreach (var row in rows) for (int i = 0; i < vars.Count; i++) vars[i].V = vars[i].T.ToStorage(row[assigns[i].Ord]);
            Done(rows.Count);
            return;
        }
        var data = s.FmtOnly ? new List<object[]>() : D.Rows(sql, tr.Params);
        Send(cols.Select(c => (c.Name, c.T, c.Identity)).ToList(), data);
    }

    /// <summary>Writes one result set: column types inferred, or (when unknown) taken from the values.</summary>
    void Send(List<(string Name, ST T, bool Identity)> cols, List<object[]> rows)
    {
        for (int i = 0; i < cols.Count; i++)
            if (cols[i].T.K is K.Unknown or K.Null)
            {
                var v = rows.Select(r => r[i]).FirstOrDefault(x => x != null);
                // A column whose type could not be inferred and that holds no non-null value is
                // described as int. SQL Server describes the real type of the expression.
                cols[i] = (cols[i].Name, v == null ? ST.Int : ST.OfValue(v), false);
            }
        w.ColMetadata(cols);
        foreach (var row in rows)
        {
            w.U8(0xD1);
            for (int i = 0; i < cols.Count; i++) w.Value(cols[i].T, cols[i].T.ToClr(row[i]));
        }
        Done(rows.Count);
    }

    void ExecStatement(ExecuteStatement ex, Frame f)
    {
        if (ex.ExecuteSpecification.ExecutableEntity is not ExecutableProcedureReference pr || pr.ProcedureReference.ProcedureReference == null)
            throw new SqlError(50000, "Only EXEC of a stored procedure by name is supported by the SQL Server stand-in.");
        var name = pr.ProcedureReference.ProcedureReference.Name.BaseIdentifier.Value;
        var args = pr.Parameters.Select(p => (Name: p.Variable?.Name, p.IsOutput, (Func<Frame, Var>)(pf =>
        {
            if (p.ParameterValue is VariableReference vr && p.IsOutput) return f.Get(vr.Name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{vr.Name}\".");
            if (p.ParameterValue is ColumnReferenceExpression cr && cr.MultiPartIdentifier.Count == 1) // EXEC p default / bare words
                return new Var { T = new ST(K.NVarChar, -1), V = cr.MultiPartIdentifier.Identifiers[0].Value };
            var x = new Translator(D, f); var e = x.E(p.ParameterValue);
            return new Var { T = e.T, V = D.Rows("SELECT " + e.Sql, x.Params)[0][0] };
        }))).ToList();
        var outs = CallProc(name, args, f);
        foreach (var p in pr.Parameters)
            if (p.IsOutput && p.ParameterValue is VariableReference vr && p.Variable != null && outs.TryGetValue(p.Variable.Name, out var ov))
            { var target = f.Get(vr.Name); target.V = target.T.ToStorage(ov.V); }
    }

    /// <summary>Runs a stored procedure; returns its output parameters. Writes RETURNSTATUS (and DONEPROC when called from a batch).</summary>
    Dictionary<string, Var> CallProc(string name, List<(string Name, bool Out, Func<Frame, Var> Value)> args, Frame caller)
    {
        if (name.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase) || name.Equals("sp_tablecollations_90", StringComparison.OrdinalIgnoreCase))
        {
            var tn = Fn.ToText(args[0].Value(null).V).Split('.')[^1].Trim('[', ']');
            var t = D.Table(tn) ?? throw new SqlError(208, $"Invalid object name '{tn}'.");
            Send(new() { ("colid", ST.Int, false), ("name", new ST(K.NVarChar, 128), false), ("tds_collation_100", new ST(K.VarBinary, 5), false), ("collation_name", new ST(K.NVarChar, 128), false) },
                t.Cols.Select((c, i) => new object[] { (long)i + 1, c.Name, c.T.IsString ? TokenWriter.Collation : null, c.T.IsString ? "SQL_Latin1_General_CP1_CI_AS" : null }).ToList());
            return new();
        }
        var proc = D.Proc(name) ?? throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
        var f = new Frame(s);
        var pars = proc.Parameters;
        for (int i = 0; i < pars.Count; i++)
        {
            var p = pars[i]; var pn = p.VariableName.Value; var t = ST.FromDataType(p.DataType);
            var a = args.FirstOrDefault(x => pn.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
            if (a.Value == null && i < args.Count && string.IsNullOrEmpty(args[i].Name)) a = args[i];
            object v;
            // An OUTPUT parameter with no default that the caller leaves out starts as NULL here.
            // SQL Server raises error 201 for it, as for any other parameter without a default.
            if (a.Value != null) v = t.ToStorage(a.Value(f).V);
            else if (p.Value != null) v = Eval(p.Value, t, f);
            else if (p.Modifier == ParameterModifier.Output) v = null;
            else throw new SqlError(201, $"Procedure or function '{name}' expects parameter '{pn}', which was not supplied.");
            f.Vars[pn] = new Var { T = t, V = v };
        }
        foreach (var a in args)
            if (!string.IsNullOrEmpty(a.Name) && !pars.Any(p => p.VariableName.Value.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
                throw new SqlError(8145, $"{a.Name} is not a parameter for procedure {name}.");
        bool savedIn = inProc; var savedRet = returnValue; bool savedNoCount = s.NoCount;
        inProc = true; returnValue = null;
        try
        {
            Run(proc.StatementList?.Statements ?? new List<TSqlStatement>(), f);
            w.U8(0x79); w.I32(returnValue ?? 0);
            if (caller != null) w.Done(0xFE, TokenWriter.DoneMore);
        }
        finally { inProc = savedIn; returnValue = savedRet; s.NoCount = savedNoCount; }
        return pars.Where(p => p.Modifier == ParameterModifier.Output).ToDictionary(p => p.VariableName.Value, p => f.Vars[p.VariableName.Value], StringComparer.OrdinalIgnoreCase);
    }

    // ---------------- DDL (schema script) ----------------
    void Ddl(TSqlStatement st)
    {
        switch (st)
        {
            case CreateTableStatement ct: CreateTable(ct); break;
            case ViewStatementBody v:
                {
                    var name = v.SchemaObjectName.BaseIdentifier.Value;
                    // A CREATE VIEW whose name is already in the table metadata drops the existing
                    // view and its metadata and builds the new one, where SQL Server refuses it
                    // with error 2714. ALTER VIEW and CREATE OR ALTER VIEW also drop and rebuild.
                    if (v is not CreateViewStatement || D.Table(name) != null) { D.Run($"DROP VIEW IF EXISTS {Translator.Q(name)}"); D.Drop(name); }
                    var tr = new Translator(D, null);
                    var (sql, cols) = tr.Select(v.SelectStatement);
                    for (int i = 0; i < v.Columns.Count && i < cols.Count; i++) cols[i] = new Col(v.Columns[i].Value, cols[i].T);
                    for (int i = 0; i < cols.Count; i++) if (string.IsNullOrEmpty(cols[i].Name))
                        throw new SqlError(4511, $"Create View or Function failed because no column name was specified for column {i + 1}.");
                    D.Run($"CREATE VIEW {Translator.Q(name)}({string.Join(", ", cols.Select(c => Translator.Q(c.Name)))}) AS {sql}", tr.Params.Select(p => (p.ParameterName, p.Value)).ToArray());
                    D.AddTable(new TableMeta { Name = name, IsView = true, Cols = cols.Select(c => new Col(c.Name, c.T)).ToList() });
                    break;
                }
            // A procedure or function whose name is already stored replaces the earlier text even
            // for a plain CREATE, which SQL Server rejects with error 2714.
            case ProcedureStatementBody p: D.AddRoutine(p.ProcedureReference.Name.BaseIdentifier.Value, "P", Text(p)); break;
            case FunctionStatementBody fn: D.AddRoutine(fn.Name.BaseIdentifier.Value, "F", Text(fn)); break;
            // Statements with no case here, such as ALTER TABLE, CREATE INDEX, BEGIN TRANSACTION
            // or PRINT, raise error 50000 instead of taking effect. In a schema script the error
            // is counted and later batches still run.
            default: throw new SqlError(50000, $"{st.GetType().Name} is not supported by the SQL Server stand-in (near line {st.StartLine}).");
        }
    }
    static string Text(TSqlFragment f) => string.Concat(f.ScriptTokenStream.Skip(f.FirstTokenIndex).Take(f.LastTokenIndex - f.FirstTokenIndex + 1).Select(t => t.Text));

    string DefaultSql(ScalarExpression e)
    {
        while (e is ParenthesisExpression p) e = p.Expression;
        return new Translator(D, null).E(e).Sql;
    }
    Col ColumnOf(ColumnDefinition cd, out bool pk)
    {
        if (cd.ComputedColumnExpression != null) throw new SqlError(50000, $"Computed column {cd.ColumnIdentifier.Value} is not supported by the SQL Server stand-in.");
        var c = new Col(cd.ColumnIdentifier.Value, ST.FromDataType(cd.DataType)) { Identity = cd.IdentityOptions != null };
        pk = false;
        foreach (var k in cd.Constraints)
        {
            if (k is NullableConstraintDefinition nc) c.NotNull = !nc.Nullable;
            if (k is UniqueConstraintDefinition u && u.IsPrimaryKey) { pk = true; c.NotNull = true; }
        }
        if (cd.DefaultConstraint != null) c.Default = DefaultSql(cd.DefaultConstraint.Expression);
        return c;
    }
    void CreateTable(CreateTableStatement ct)
    {
        var name = ct.SchemaObjectName.BaseIdentifier.Value;
        if (D.ObjectExists(name)) throw new SqlError(2714, $"There is already an object named '{name}' in the database.");
        var t = new TableMeta { Name = name };
        var pkCols = new List<string>(); var uniques = new List<List<string>>();
        foreach (var cd in ct.Definition.ColumnDefinitions)
        {
            var c = ColumnOf(cd, out var pk);
            if (pk) pkCols.Add(c.Name);
            foreach (var u in cd.Constraints.OfType<UniqueConstraintDefinition>().Where(u => !u.IsPrimaryKey)) uniques.Add(new() { c.Name });
            t.Cols.Add(c);
        }
        foreach (var u in ct.Definition.TableConstraints.OfType<UniqueConstraintDefinition>())
        {
            var names = u.Columns.Select(x => x.Column.MultiPartIdentifier.Identifiers[^1].Value).ToList();
            if (u.IsPrimaryKey) { pkCols.AddRange(names); foreach (var n in names) if (t.Find(n) is { } c) c.NotNull = true; }
            else uniques.Add(names);
        }
        var ident = t.IdentityCol;
        if (ident != null && !(pkCols.Count == 1 && pkCols[0].Equals(ident.Name, StringComparison.OrdinalIgnoreCase)) && pkCols.Count > 0) { uniques.Add(pkCols); }
        // The IDENTITY column always becomes INTEGER PRIMARY KEY AUTOINCREMENT. Its declared seed
        // and increment are not read, and values come from SQLite's counter one above the highest
        // used, while SQL Server starts at the seed and steps by the increment. A primary key on
        // other columns survives only as the UNIQUE constraint added above.
        var defs = t.Cols.Select(c => Translator.Q(c.Name) + " " + (c == ident ? "INTEGER PRIMARY KEY AUTOINCREMENT" : c.T.SqliteDecl + (c.NotNull ? " NOT NULL" : ""))).ToList();
        if (ident == null && pkCols.Count > 0) defs.Add("PRIMARY KEY (" + string.Join(", ", pkCols.Select(Translator.Q)) + ")");
        foreach (var u in uniques) defs.Add("UNIQUE (" + string.Join(", ", u.Select(Translator.Q)) + ")");
        D.Run($"CREATE TABLE {Translator.Q(name)} ({string.Join(", ", defs)})");
        D.AddTable(t);
    }
}
