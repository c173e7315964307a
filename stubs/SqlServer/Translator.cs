// Stand-in for Microsoft SQL Server used for development and tests (not a product):
// translates T-SQL statements (parsed by ScriptDom) into SQLite SQL, inferring the SQL Server
// type of every expression so that result sets carry the types SQL Server would report.
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public sealed class Col
{
    public string Name; public ST T; public bool Identity, NotNull; public string Default;
    public Col(string name, ST t) { Name = name; T = t; }
}
public sealed class TableMeta
{
    public string Name; public bool IsView; public List<Col> Cols = new();
    public Col Find(string n) => Cols.FirstOrDefault(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase));
    public Col IdentityCol => Cols.FirstOrDefault(c => c.Identity);
}

/// <summary>A translated expression: SQLite text and SQL Server type.</summary>
public readonly record struct X(string Sql, ST T, bool IsLiteral = false);

/// <summary>One statement's translation: SQLite text, bound parameters, result columns.</summary>
public sealed class Translator
{
    sealed class Src { public string Alias; public TableMeta Table; public List<Col> Cols; }
    readonly Db db; readonly Frame f;
    public readonly List<SqliteParameter> Params = new();
    readonly List<List<Src>> scopes = new();
    readonly Dictionary<string, X> subst;
    List<Col> selectNames; // output names visible to ORDER BY
    bool positional; // the next query specification names its columns __c0, __c1, ...
    List<Col> aliased; // select-list items with an explicit alias (ORDER BY refers to them first)
    int n;

    public Translator(Db db, Frame f, Dictionary<string, X> subst = null) { this.db = db; this.f = f; this.subst = subst; }
    public static string Q(string id) => "\"" + id.Replace("\"", "\"\"") + "\"";
    static string Lit(string s) => "'" + s.Replace("'", "''") + "'";
    string Bind(object v) { var name = "@__p" + n++; Params.Add(new SqliteParameter(name, v ?? DBNull.Value)); return name; }

    // ================= queries =================
    public (string Sql, List<Col> Cols) Select(SelectStatement s, List<(string Var, int Ord)> assigns = null)
    {
        if (s.WithCtesAndXmlNamespaces != null) throw NotSupported(s.WithCtesAndXmlNamespaces);
        return Query(s.QueryExpression, assigns);
    }

    public (string Sql, List<Col> Cols) Query(QueryExpression q, List<(string Var, int Ord)> assigns = null, bool alias = false)
    {
        string sql; List<Col> cols;
        switch (q)
        {
            case QuerySpecification qs: (sql, cols) = Spec(qs, assigns, alias); break;
            case QueryParenthesisExpression p: (sql, cols) = Query(p.QueryExpression, assigns, alias); break;
            case BinaryQueryExpression b:
                {
                    var (l, lc) = Query(b.FirstQueryExpression, null, alias);
                    var (r, rc) = Query(b.SecondQueryExpression, null, alias);
                    string op = b.BinaryQueryExpressionType switch {
                        BinaryQueryExpressionType.Union => b.All ? "UNION ALL" : "UNION",
                        BinaryQueryExpressionType.Except => "EXCEPT", _ => "INTERSECT" };
                    sql = Wrap(l) + " " + op + " " + Wrap(r);
                    cols = lc.Select((c, i) => new Col(c.Name, i < rc.Count ? ST.Higher(c.T, rc[i].T) : c.T)).ToList();
                    break;
                }
            default: throw NotSupported(q);
        }
        if (q is not QuerySpecification && q.OrderByClause != null)
        {
            var saved = selectNames; selectNames = cols; scopes.Add(new());
            sql += OrderBy(q.OrderByClause);
            scopes.RemoveAt(scopes.Count - 1); selectNames = saved;
        }
        return (sql, cols);
    }
    static string Wrap(string s) => s.Contains(" ORDER BY ") || s.Contains(" LIMIT ") ? "SELECT * FROM (" + s + ")" : s;

    (string, List<Col>) Spec(QuerySpecification qs, List<(string Var, int Ord)> assigns, bool alias)
    {
        scopes.Add(new());
        var savedNames = selectNames; var savedAliased = aliased;
        bool pos = positional; positional = false;
        var myAliased = new List<Col>();
        try
        {
            string from = qs.FromClause == null ? "" : " FROM " + string.Join(", ", qs.FromClause.TableReferences.Select(From));
            var items = new List<string>(); var cols = new List<Col>();
            foreach (var el in qs.SelectElements)
            {
                switch (el)
                {
                    case SelectStarExpression star:
                        {
                            var srcs = Scope;
                            if (star.Qualifier != null)
                            {
                                var qn = star.Qualifier.Identifiers[^1].Value;
                                srcs = Scope.Where(s => s.Alias.Equals(qn, StringComparison.OrdinalIgnoreCase)).ToList();
                                if (srcs.Count == 0) throw new SqlError(4104, $"The multi-part identifier \"{qn}\" could not be bound.");
                            }
                            foreach (var s in srcs) foreach (var c in s.Cols) { items.Add(Q(s.Alias) + "." + Q(c.Name) + (pos ? " AS \"__c" + items.Count + "\"" : alias ? " AS " + Q(c.Name) : "")); cols.Add(c); }
                            break;
                        }
                    case SelectScalarExpression se:
                        {
                            var x = E(se.Expression);
                            string name = se.ColumnName != null ? (se.ColumnName.Identifier?.Value ?? (se.ColumnName.ValueExpression as StringLiteral)?.Value ?? se.ColumnName.Value)
                                : se.Expression is ColumnReferenceExpression cr && cr.ColumnType == ColumnType.Regular ? cr.MultiPartIdentifier.Identifiers[^1].Value : "";
                            items.Add(x.Sql + (pos ? " AS \"__c" + items.Count + "\"" : !string.IsNullOrEmpty(name) && (alias || se.ColumnName != null) ? " AS " + Q(name) : ""));
                            cols.Add(new Col(name, x.T));
                            if (se.ColumnName != null && !pos) myAliased.Add(cols[^1]);
                            break;
                        }
                    case SelectSetVariable sv:
                        {
                            if (assigns == null) throw new SqlError(141, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                            var x = E(sv.Expression);
                            if (sv.AssignmentKind != AssignmentKind.Equals) x = Compound(sv.AssignmentKind, VarExpr(sv.Variable.Name), x);
                            assigns.Add((sv.Variable.Name, items.Count));
                            items.Add(x.Sql); cols.Add(new Col("", x.T));
                            break;
                        }
                    default: throw NotSupported(el);
                }
            }
            selectNames = cols;
            var sb = new System.Text.StringBuilder("SELECT ");
            if (qs.UniqueRowFilter == UniqueRowFilter.Distinct) sb.Append("DISTINCT ");
            sb.Append(string.Join(", ", items)).Append(from);
            if (qs.WhereClause != null) sb.Append(" WHERE ").Append(B(qs.WhereClause.SearchCondition));
            if (qs.GroupByClause != null)
                sb.Append(" GROUP BY ").Append(string.Join(", ", qs.GroupByClause.GroupingSpecifications.Select(g =>
                    g is ExpressionGroupingSpecification eg ? E(eg.Expression).Sql : throw NotSupported(g))));
            if (qs.HavingClause != null) sb.Append(" HAVING ").Append(B(qs.HavingClause.SearchCondition));
            aliased = myAliased;
            if (qs.OrderByClause != null) sb.Append(OrderBy(qs.OrderByClause));
            if (qs.TopRowFilter != null)
            {
                if (qs.TopRowFilter.Percent) throw new SqlError(50000, "TOP PERCENT is not supported by the stand-in.");
                // WITH TIES is ignored here, so rows tied with the last one are dropped. SQL
                // Server returns them.
                sb.Append(" LIMIT ").Append(E(qs.TopRowFilter.Expression).Sql);
            }
            // An XmlForClause is let through but not applied, so such a query returns plain rows
            // here. SQL Server returns a single XML column.
            if (qs.ForClause != null && qs.ForClause is not XmlForClause) throw NotSupported(qs.ForClause);
            return (sb.ToString(), cols);
        }
        finally { scopes.RemoveAt(scopes.Count - 1); selectNames = savedNames; aliased = savedAliased; }
    }

    string OrderBy(OrderByClause o) => " ORDER BY " + string.Join(", ", o.OrderByElements.Select(e =>
    {
        var alias = e.Expression is ColumnReferenceExpression cr && cr.MultiPartIdentifier?.Count == 1 && aliased != null
            ? aliased.FirstOrDefault(a => a.Name.Equals(cr.MultiPartIdentifier.Identifiers[0].Value, StringComparison.OrdinalIgnoreCase)) : null;
        var x = alias != null ? new X(Q(alias.Name), alias.T) : E(e.Expression);
        return x.Sql + (x.T.IsString ? " COLLATE CI" : "") + (e.SortOrder == SortOrder.Descending ? " DESC" : "");
    }));

    List<Src> Scope => scopes[^1];

    string From(TableReference t)
    {
        switch (t)
        {
            case NamedTableReference nt:
                {
                    // Only the last name part is used, so schema and database qualifiers are
                    // ignored. SQL Server resolves the name within the named schema.
                    var name = nt.SchemaObject.BaseIdentifier.Value;
                    var meta = db.Table(name) ?? throw new SqlError(208, $"Invalid object name '{name}'.");
                    var alias = nt.Alias?.Value ?? meta.Name;
                    Scope.Add(new Src { Alias = alias, Table = meta, Cols = meta.Cols });
                    return Q(meta.Name) + (alias != meta.Name ? " AS " + Q(alias) : "");
                }
            case QualifiedJoin j:
                {
                    var l = From(j.FirstTableReference); var r = From(j.SecondTableReference);
                    var kind = j.QualifiedJoinType switch { QualifiedJoinType.Inner => "INNER JOIN", QualifiedJoinType.LeftOuter => "LEFT JOIN",
                        QualifiedJoinType.RightOuter => "RIGHT JOIN", _ => "FULL JOIN" };
                    return l + " " + kind + " " + r + " ON " + B(j.SearchCondition);
                }
            case JoinParenthesisTableReference jp: return "(" + From(jp.Join) + ")";
            case QueryDerivedTable dt:
                {
                    scopes.Add(new());
                    var (sql, cols) = Query(dt.QueryExpression, null, true);
                    scopes.RemoveAt(scopes.Count - 1);
                    for (int i = 0; i < dt.Columns.Count && i < cols.Count; i++) cols[i] = new Col(dt.Columns[i].Value, cols[i].T);
                    Scope.Add(new Src { Alias = dt.Alias.Value, Cols = cols });
                    return "(" + sql + ") AS " + Q(dt.Alias.Value);
                }
            case SchemaObjectFunctionTableReference ft:
                {
                    var name = ft.SchemaObject.BaseIdentifier.Value;
                    var fn = db.Function(name) ?? throw new SqlError(208, $"Invalid object name '{name}'.");
                    if (fn.ReturnType is not SelectFunctionReturnType rt) throw new SqlError(50000, $"Only inline table-valued functions are supported by the stand-in ({name}).");
                    if (ft.Parameters.Count != fn.Parameters.Count)
                        throw new SqlError(216, $"Parameters supplied for object '{name}' which is not a function. If the parameters are intended as a table hint, a WITH keyword is required.");
                    var map = new Dictionary<string, X>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < fn.Parameters.Count; i++)
                    {
                        var pt = ST.FromDataType(fn.Parameters[i].DataType); var a = E(ft.Parameters[i]);
                        map[fn.Parameters[i].VariableName.Value] = new X("(" + Coerce(a, pt) + ")", pt);
                    }
                    var sub = new Translator(db, f, map) { n = n + 1000 };
                    var (sql, cols) = sub.Select(rt.SelectStatement);
                    Params.AddRange(sub.Params); n = sub.n;
                    var alias = ft.Alias?.Value ?? name;
                    Scope.Add(new Src { Alias = alias, Cols = cols });
                    return "(" + sql + ") AS " + Q(alias);
                }
            default: throw NotSupported(t);
        }
    }

    // ================= DML =================
    /// <summary>UPDATE: returns SQLite text and the variables assigned in SET (@v = expr), evaluated afterwards.</summary>
    public (string Sql, TableMeta Table, List<(string Var, ScalarExpression Expr, AssignmentKind Kind)> Vars) Update(UpdateSpecification u)
    {
        var (meta, tname) = Target(u.Target);
        var vars = new List<(string, ScalarExpression, AssignmentKind)>();
        scopes.Add(new());
        string from = null, alias = tname;
        if (u.FromClause != null)
        {
            from = string.Join(", ", u.FromClause.TableReferences.Select(From));
            alias = TargetAlias(meta, tname, ref from);
            meta = Scope.First(x => x.Alias == alias).Table;
        }
        else Scope.Add(new Src { Alias = meta?.Name ?? throw new SqlError(208, $"Invalid object name '{tname}'."), Table = meta, Cols = meta.Cols });
        var sets = new List<(Col, string)>();
        foreach (var sc in u.SetClauses)
        {
            if (sc is not AssignmentSetClause a) throw NotSupported(sc);
            if (a.Variable != null) { vars.Add((a.Variable.Name, a.Column != null ? (ScalarExpression)a.Column : a.NewValue, a.AssignmentKind)); if (a.Column == null) continue; }
            var cname = a.Column.MultiPartIdentifier.Identifiers[^1].Value;
            var col = meta.Find(cname) ?? throw new SqlError(207, $"Invalid column name '{cname}'.");
            var x = E(a.NewValue);
            if (a.AssignmentKind != AssignmentKind.Equals) x = Compound(a.AssignmentKind, new X(Q(alias) + "." + Q(col.Name), col.T), x);
            sets.Add((col, Coerce(x, col.T, col, meta)));
        }
        string where = u.WhereClause != null ? B(u.WhereClause.SearchCondition) : null;
        scopes.RemoveAt(scopes.Count - 1);
        if (sets.Count == 0) // only variables assigned: count matching rows
            return ("SELECT count(*) FROM " + (from ?? Q(meta.Name)) + (where != null ? " WHERE " + where : ""), meta, vars);
        string sql;
        if (from == null)
            sql = "UPDATE " + Q(meta.Name) + " SET " + string.Join(", ", sets.Select(s => Q(s.Item1.Name) + " = " + s.Item2)) + (where != null ? " WHERE " + where : "");
        else
            sql = "UPDATE " + Q(meta.Name) + " SET " + string.Join(", ", sets.Select((s, i) => Q(s.Item1.Name) + " = \"__s\".\"__v" + i + "\""))
                + " FROM (SELECT " + Q(alias) + ".rowid AS \"__rid\"" + string.Concat(sets.Select((s, i) => ", " + s.Item2 + " AS \"__v" + i + "\""))
                + " FROM " + from + (where != null ? " WHERE " + where : "") + ") AS \"__s\" WHERE " + Q(meta.Name) + ".rowid = \"__s\".\"__rid\"";
        return (sql, meta, vars);
    }

    public string Delete(DeleteSpecification d)
    {
        var (meta, tname) = Target(d.Target);
        scopes.Add(new());
        try
        {
            if (d.FromClause == null)
            {
                // A view as the target gives error 208 here, while SQL Server allows DELETE,
                // UPDATE and INSERT through updatable views.
                if (meta == null || meta.IsView) throw new SqlError(208, $"Invalid object name '{tname}'.");
                Scope.Add(new Src { Alias = meta.Name, Table = meta, Cols = meta.Cols });
                return "DELETE FROM " + Q(meta.Name) + (d.WhereClause != null ? " WHERE " + B(d.WhereClause.SearchCondition) : "");
            }
            var from = string.Join(", ", d.FromClause.TableReferences.Select(From));
            var alias = TargetAlias(meta, tname, ref from);
            meta = Scope.First(x => x.Alias == alias).Table;
            return "DELETE FROM " + Q(meta.Name) + " WHERE rowid IN (SELECT " + Q(alias) + ".rowid FROM " + from
                + (d.WhereClause != null ? " WHERE " + B(d.WhereClause.SearchCondition) : "") + ")";
        }
        finally { scopes.RemoveAt(scopes.Count - 1); }
    }

    (TableMeta, string) Target(TableReference t)
    {
        if (t is not NamedTableReference nt) throw NotSupported(t);
        var name = nt.SchemaObject.BaseIdentifier.Value;
        // the target may name an alias of the FROM clause: resolved by TargetAlias
        var meta = db.Table(name);
        return (meta, name);
    }
    /// <summary>Which FROM source is the UPDATE/DELETE target: an alias, the only reference to the table, or the table added to FROM.</summary>
    string TargetAlias(TableMeta meta, string tname, ref string from)
    {
        var byAlias = Scope.Where(s => s.Alias.Equals(tname, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byAlias.Count == 1 && byAlias[0].Table != null && !byAlias[0].Table.IsView) { return byAlias[0].Alias; }
        var byTable = Scope.Where(s => s.Table != null && s.Table.Name.Equals(tname, StringComparison.OrdinalIgnoreCase)).ToList();
        if (byTable.Count == 1) return byTable[0].Alias;
        if (meta == null || meta.IsView) throw new SqlError(208, $"Invalid object name '{tname}'.");
        Scope.Insert(0, new Src { Alias = meta.Name, Table = meta, Cols = meta.Cols });
        from = Q(meta.Name) + ", " + from;
        return meta.Name;
    }

    /// <summary>INSERT: returns SQLite text; explicit identity columns are reported for the IDENTITY_INSERT check.</summary>
    public (string Sql, TableMeta Table, bool ExplicitIdentity) Insert(InsertSpecification ins)
    {
        if (ins.Target is not NamedTableReference nt) throw NotSupported(ins.Target);
        var meta = db.Table(nt.SchemaObject.BaseIdentifier.Value);
        if (meta == null || meta.IsView) throw new SqlError(208, $"Invalid object name '{nt.SchemaObject.BaseIdentifier.Value}'.");
        var cols = ins.Columns.Count > 0
            ? ins.Columns.Select(c => meta.Find(c.MultiPartIdentifier.Identifiers[^1].Value) ?? throw new SqlError(207, $"Invalid column name '{c.MultiPartIdentifier.Identifiers[^1].Value}'.")).ToList()
            : meta.Cols.Where(c => !c.Identity).ToList();
        bool explicitId = ins.Columns.Count > 0 && cols.Any(c => c.Identity);
        var defs = meta.Cols.Where(c => c.Default != null && !cols.Contains(c)).ToList(); // DEFAULTs are applied here, not by SQLite
        string head = "INSERT INTO " + Q(meta.Name) + " (" + string.Join(", ", cols.Concat(defs).Select(c => Q(c.Name))) + ") ";
        string extra = string.Concat(defs.Select(c => ", " + c.Default));
        switch (ins.InsertSource)
        {
            case ValuesInsertSource v when v.IsDefaultValues:
                return defs.Count == 0 ? ("INSERT INTO " + Q(meta.Name) + " DEFAULT VALUES", meta, false) : (head + "VALUES (" + extra[2..] + ")", meta, false);
            case ValuesInsertSource v:
                {
                    scopes.Add(new());
                    var rows = v.RowValues.Select(r =>
                    {
                        // Error 110 is raised whichever side is shorter, unlike SQL Server, which
                        // raises 109 when there are fewer values than columns.
                        if (r.ColumnValues.Count != cols.Count) throw new SqlError(110, "There are fewer columns in the INSERT statement than values specified in the VALUES clause. The number of values in the VALUES clause must match the number of columns specified in the INSERT statement.");
                        return "(" + string.Join(", ", r.ColumnValues.Select((e, i) => e is DefaultLiteral ? (cols[i].Default ?? "NULL") : Coerce(E(e), cols[i].T, cols[i], meta))) + extra + ")";
                    }).ToList();
                    scopes.RemoveAt(scopes.Count - 1);
                    return (head + "VALUES " + string.Join(", ", rows), meta, explicitId);
                }
            case SelectInsertSource s:
                {
                    positional = true; // columns __c0.. so each value can be converted to its column type
                    var (sql, qc) = Query(s.Select, null, false);
                    if (qc.Count != cols.Count) throw new SqlError(121, "The select list for the INSERT statement contains fewer items than the insert list. The number of SELECT values must match the number of INSERT columns.");
                    var conv = string.Join(", ", qc.Select((c, i) => Coerce(new X("\"__c" + i + "\"", c.T), cols[i].T, cols[i], meta)));
                    return (head + "SELECT " + conv + extra + " FROM (" + sql + ")", meta, explicitId);
                }
            default: throw NotSupported(ins.InsertSource);
        }
    }

    /// <summary>Converts an expression to a column/variable type the way SQL Server converts on assignment.</summary>
    public string Coerce(X x, ST to, Col col = null, TableMeta table = null)
    {
        var from = x.T;
        if (from.K == K.Null) return x.Sql;
        switch (to.K)
        {
            case K.Bit: return from.K == K.Bit ? x.Sql : "tsql_bit(" + x.Sql + ")";
            case K.TinyInt: case K.SmallInt: case K.Int: case K.BigInt:
                return from.IsInt && from.K != K.Bit || from.K == K.Bit ? x.Sql : "tsql_int(" + x.Sql + ")";
            case K.Real: case K.Float: return from.IsNumeric ? x.Sql : "tsql_float(" + x.Sql + ")";
            case K.Decimal: case K.Money: return from.IsInt ? x.Sql : "tsql_decimal(" + x.Sql + ", " + to.S + ")";
            case K.DateTime: case K.Date: return from.K == to.K ? x.Sql : "tsql_datetime(" + x.Sql + ", 0, '" + to.K + "')";
            case K.Guid: return from.K == K.Guid ? x.Sql : "tsql_guid(" + x.Sql + ")";
            // Binary values are passed on with no length check. SQL Server raises a truncation
            // error when a value is longer than the column.
            case K.VarBinary: case K.Binary: case K.Image: return x.Sql;
            case K.Unknown: case K.Null: return x.Sql;
            default:
                if (!from.IsString) return "tsql_str(" + x.Sql + ", '" + from.K + "', 0, " + from.S + ", " + Math.Max(to.Len, 0) + ")";
                if (to.Len > 0 && (from.Len < 0 || from.Len > to.Len) && col != null)
                    return "tsql_chk(" + x.Sql + ", " + to.Len + ", " + Lit(table?.Name ?? "") + ", " + Lit(col.Name) + ")";
                if (to.Len > 0 && col == null && (from.Len < 0 || from.Len > to.Len)) return "substr(" + x.Sql + ", 1, " + to.Len + ")";
                return x.Sql;
        }
    }

    // ================= expressions =================
    X VarExpr(string name)
    {
        if (subst != null && subst.TryGetValue(name, out var s)) return s;
        var v = f?.Get(name) ?? throw new SqlError(137, $"Must declare the scalar variable \"{name}\".");
        return new X(Bind(v.V), v.T);
    }

    public X E(ScalarExpression e)
    {
        switch (e)
        {
            case ColumnReferenceExpression c: return Column(c);
            case IntegerLiteral i:
                return long.TryParse(i.Value, out var lv) && lv is >= int.MinValue and <= int.MaxValue ? new X(i.Value, ST.Int, true)
                    : new X(i.Value, new ST(K.Decimal, 0, (byte)Math.Min(38, i.Value.Length), 0), true);
            case NumericLiteral nl:
                {
                    var dot = nl.Value.IndexOf('.'); byte sc = (byte)(dot < 0 ? 0 : nl.Value.Length - dot - 1);
                    return new X(nl.Value, new ST(K.Decimal, 0, (byte)Math.Max(nl.Value.Length - 1, 1), sc), true);
                }
            case RealLiteral rl: return new X(rl.Value, ST.Float, true);
            case MoneyLiteral ml: return new X(ml.Value.TrimStart('$'), new ST(K.Money, 0, 19, 4), true);
            case StringLiteral sl: return new X(Lit(sl.Value), new ST(sl.IsNational ? K.NVarChar : K.VarChar, Math.Max(sl.Value.Length, 1)), true);
            case NullLiteral: return new X("NULL", ST.Null, true);
            case BinaryLiteral bl: return new X("x'" + bl.Value[2..] + "'", new ST(K.VarBinary, Math.Max((bl.Value.Length - 2) / 2, 1)), true);
            case VariableReference v: return VarExpr(v.Name);
            case GlobalVariableExpression g:
                return g.Name.ToUpperInvariant() switch {
                    "@@ROWCOUNT" => new X(Bind((long)(f?.S.RowCount ?? 0)), ST.Int), "@@IDENTITY" => new X(Bind(f?.S.Identity), new ST(K.Decimal, 0, 38, 0)),
                    "@@TRANCOUNT" => new X("0", ST.Int), _ => throw new SqlError(50000, $"{g.Name} is not supported by the SQL Server stand-in.") };
            case ParenthesisExpression p: { var x = E(p.Expression); return x with { Sql = "(" + x.Sql + ")" }; }
            case UnaryExpression u:
                {
                    var x = E(u.Expression);
                    return u.UnaryExpressionType == UnaryExpressionType.Negative ? new X("-" + x.Sql, x.T, x.IsLiteral) : u.UnaryExpressionType == UnaryExpressionType.Positive ? x : throw NotSupported(u);
                }
            case BinaryExpression b: return Binary(b);
            case FunctionCall fc: return Func(fc);
            case CastCall cc: return Convert(E(cc.Parameter), ST.FromDataType(cc.DataType), null);
            case ConvertCall cv: return Convert(E(cv.Parameter), ST.FromDataType(cv.DataType), cv.Style);
            case SearchedCaseExpression sc:
                {
                    var whens = sc.WhenClauses.Select(w => (B(w.WhenExpression), E(w.ThenExpression))).ToList();
                    var els = sc.ElseExpression != null ? E(sc.ElseExpression) : (X?)null;
                    var t = whens.Select(w => w.Item2.T).Concat(els != null ? new[] { els.Value.T } : Array.Empty<ST>()).Aggregate(ST.Higher);
                    return new X("CASE" + string.Concat(whens.Select(w => " WHEN " + w.Item1 + " THEN " + CaseArm(w.Item2, t))) + (els != null ? " ELSE " + CaseArm(els.Value, t) : "") + " END", t);
                }
            case SimpleCaseExpression sc:
                {
                    var input = E(sc.InputExpression);
                    var whens = sc.WhenClauses.Select(w => (E(w.WhenExpression), E(w.ThenExpression))).ToList();
                    var els = sc.ElseExpression != null ? E(sc.ElseExpression) : (X?)null;
                    var t = whens.Select(w => w.Item2.T).Concat(els != null ? new[] { els.Value.T } : Array.Empty<ST>()).Aggregate(ST.Higher);
                    return new X("CASE" + string.Concat(whens.Select(w => " WHEN " + Cmp(input, w.Item1, "=") + " THEN " + CaseArm(w.Item2, t))) + (els != null ? " ELSE " + CaseArm(els.Value, t) : "") + " END", t);
                }
            case CoalesceExpression ce:
                {
                    var xs = ce.Expressions.Select(E).ToList(); var t = xs.Select(x => x.T).Aggregate(ST.Higher);
                    return new X("coalesce(" + string.Join(", ", xs.Select(x => CaseArm(x, t))) + ")", t);
                }
            case NullIfExpression ni: { var a = E(ni.FirstExpression); var b = E(ni.SecondExpression); return new X($"nullif({a.Sql}, {b.Sql})", a.T); }
            case ScalarSubquery sq:
                {
                    var (sql, cols) = Query(sq.QueryExpression);
                    // SQLite takes the first row of a scalar subquery, so one that yields several
                    // rows gives a value here. SQL Server raises error 512 instead.
                    return new X("(" + sql + ")", cols.Count > 0 ? cols[0].T : ST.Unknown);
                }
            case DefaultLiteral: return new X("NULL", ST.Null);
            default: throw NotSupported(e);
        }
    }
    string CaseArm(X x, ST t) => t.IsDate && x.T.IsString ? $"tsql_datetime({x.Sql}, 0, '{t.K}')" : x.Sql;

    public X AssignExpr(string var, AssignmentKind k, ScalarExpression e) => k == AssignmentKind.Equals ? E(e) : Compound(k, VarExpr(var), E(e));
    X Compound(AssignmentKind k, X cur, X val) => k switch {
        AssignmentKind.AddEquals => Add(cur, val), AssignmentKind.SubtractEquals => new X($"({cur.Sql} - {val.Sql})", ST.Higher(cur.T, val.T)),
        AssignmentKind.MultiplyEquals => new X($"({cur.Sql} * {val.Sql})", ST.Higher(cur.T, val.T)), AssignmentKind.DivideEquals => new X($"({cur.Sql} / {val.Sql})", ST.Higher(cur.T, val.T)),
        _ => val };

    X Column(ColumnReferenceExpression c)
    {
        if (c.ColumnType == ColumnType.Wildcard) return new X("*", ST.Int);
        var ids = c.MultiPartIdentifier.Identifiers;
        var name = ids[^1].Value;
        if (ids.Count >= 2)
        {
            var qual = ids[^2].Value;
            for (int i = scopes.Count - 1; i >= 0; i--)
            {
                var src = scopes[i].FirstOrDefault(s => s.Alias.Equals(qual, StringComparison.OrdinalIgnoreCase))
                       ?? scopes[i].FirstOrDefault(s => s.Table != null && s.Table.Name.Equals(qual, StringComparison.OrdinalIgnoreCase));
                if (src == null) continue;
                var col = src.Cols.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) ?? throw new SqlError(207, $"Invalid column name '{name}'.");
                return new X(Q(src.Alias) + "." + Q(col.Name), col.T);
            }
            throw new SqlError(4104, $"The multi-part identifier \"{string.Join(".", ids.Select(x => x.Value))}\" could not be bound.");
        }
        if (subst == null && name.StartsWith('@')) return VarExpr(name);
        for (int i = scopes.Count - 1; i >= 0; i--)
        {
            var hits = scopes[i].Where(s => s.Cols.Any(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (hits.Count > 1) throw new SqlError(209, $"Ambiguous column name '{name}'.");
            if (hits.Count == 1)
            {
                if (i == scopes.Count - 1 && selectNames != null && scopes[i].Count == 0) break;
                var col = hits[0].Cols.First(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                return new X(Q(hits[0].Alias) + "." + Q(col.Name), col.T);
            }
        }
        var sel = selectNames?.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (sel != null) return new X(Q(sel.Name), sel.T);
        throw new SqlError(207, $"Invalid column name '{name}'.");
    }

    X Binary(BinaryExpression b)
    {
        var l = E(b.FirstExpression); var r = E(b.SecondExpression);
        if (b.BinaryExpressionType == BinaryExpressionType.Add) return Add(l, r);
        var t = ST.Higher(l.T, r.T);
        string op = b.BinaryExpressionType switch {
            BinaryExpressionType.Subtract => "-", BinaryExpressionType.Multiply => "*", BinaryExpressionType.Divide => "/",
            BinaryExpressionType.Modulo => "%", _ => throw NotSupported(b) };
        return new X($"({Num(l, r)} {op} {Num(r, l)})", t.IsString ? ST.Float : t);
    }
    static string Num(X a, X other) => a.T.IsString ? $"tsql_num({a.Sql})" : a.Sql;
    X Add(X l, X r)
    {
        if (l.T.IsString && r.T.IsString || l.T.IsString && r.T.K == K.Null || r.T.IsString && l.T.K == K.Null)
        {
            var lt = l.T.IsString ? l.T : r.T; var rt = r.T.IsString ? r.T : l.T;
            var len = lt.Len < 0 || rt.Len < 0 || lt.Len + rt.Len > 4000 ? -1 : lt.Len + rt.Len;
            var k = lt.K is K.NVarChar or K.NChar or K.NText || rt.K is K.NVarChar or K.NChar or K.NText ? K.NVarChar : K.VarChar;
            return new X($"({l.Sql} || {r.Sql})", new ST(k, len));
        }
        if (l.T.IsNumeric && r.T.IsNumeric || l.T.K == K.Null || r.T.K == K.Null) return new X($"({l.Sql} + {r.Sql})", ST.Higher(l.T, r.T));
        if (l.T.IsNumeric && r.T.IsString || l.T.IsString && r.T.IsNumeric)
            return new X($"({Num(l, r)} + {Num(r, l)})", l.T.IsNumeric ? l.T : r.T);
        return new X($"tsql_add({l.Sql}, {r.Sql})", ST.Higher(l.T, r.T));
    }

    X Convert(X x, ST to, ScalarExpression styleExpr)
    {
        string style = styleExpr == null ? "0" : E(styleExpr).Sql;
        switch (to.K)
        {
            case K.DateTime: case K.Date: return new X(x.T.K == to.K ? x.Sql : $"tsql_datetime({x.Sql}, {style}, '{to.K}')", to);
            case K.NVarChar: case K.VarChar: case K.NChar: case K.Char: case K.NText: case K.Text:
                {
                    var len = to.Len == 0 ? 30 : to.Len; to = to with { Len = len };
                    if (x.T.IsString) return new X(len > 0 ? $"substr({x.Sql}, 1, {len})" : x.Sql, to);
                    return new X($"tsql_str({x.Sql}, '{x.T.K}', {style}, {x.T.S}, {Math.Max(len, 0)})", to);
                }
            default: return new X(Coerce(x, to), to);
        }
    }

    X Func(FunctionCall fc)
    {
        var name = fc.FunctionName.Value.ToLowerInvariant();
        var ps = fc.Parameters;
        if (fc.CallTarget is ExpressionCallTarget et && name is "value" or "query")
            return ForXml(et.Expression);
        if (fc.CallTarget != null) throw new SqlError(4121, $"Cannot find either column \"dbo\" or the user-defined function or aggregate \"{fc.FunctionName.Value}\", or the name is ambiguous.");
        X A(int i) => E(ps[i]);
        string Args() => string.Join(", ", ps.Select(p => E(p).Sql));
        if (fc.OverClause != null) throw NotSupported(fc.OverClause);
        string distinct = fc.UniqueRowFilter == UniqueRowFilter.Distinct ? "DISTINCT " : "";
        switch (name)
        {
            case "getdate": return new X("tsql_getdate()", ST.DateTime);
            case "scope_identity": return new X(Bind(f?.ScopeIdentity), new ST(K.Decimal, 0, 38, 0));
            case "newid": return new X("tsql_newid()", ST.Guid);
            case "isnull": { var a = A(0); var b = A(1); var t = a.T.K == K.Null ? b.T : a.T; return new X($"ifnull({a.Sql}, {CaseArm(b, t)})", t); }
            case "len": return new X($"tsql_len({A(0).Sql})", ST.Int);
            case "substring": { var a = A(0); return new X($"tsql_substring({a.Sql}, {A(1).Sql}, {A(2).Sql})", a.T.IsString ? a.T : new ST(K.VarChar, 8000)); }
            case "charindex": return new X($"tsql_charindex({A(0).Sql}, {A(1).Sql}, {(ps.Count > 2 ? A(2).Sql : "1")})", ST.Int);
            case "stuff": { var a = A(0); return new X($"tsql_stuff({a.Sql}, {A(1).Sql}, {A(2).Sql}, {A(3).Sql})", a.T.IsString ? a.T with { Len = -1 } : ST.NVarMax); }
            case "replace": { var a = A(0); return new X($"tsql_replace({a.Sql}, {A(1).Sql}, {A(2).Sql})", a.T.IsString ? a.T with { Len = -1 } : ST.NVarMax); }
            case "ltrim": case "rtrim": { var a = A(0); return new X($"{name}({a.Sql}, ' ')", a.T); }
            case "count": return new X($"count({distinct}{(ps.Count == 0 ? "*" : Args())})", ST.Int);
            case "sum": case "min": case "max":
                {
                    // MIN and MAX keep the argument type, as in SQL Server. SUM of a decimal keeps
                    // its precision here, though SQL Server reports decimal(38, s), for example
                    // decimal(38,2) for a decimal(10,2) column.
                    var a = A(0); var t = name == "sum" && a.T.K is K.TinyInt or K.SmallInt or K.Bit ? ST.Int : name == "sum" && a.T.K == K.Real ? ST.Float : a.T;
                    return new X($"{name}({distinct}{a.Sql})", t);
                }
            case "avg": { var a = A(0); return new X(a.T.IsInt ? $"CAST(avg({distinct}{a.Sql}) AS INTEGER)" : $"avg({distinct}{a.Sql})", a.T.IsInt ? (a.T.K == K.BigInt ? ST.BigInt : ST.Int) : a.T); }
            default: throw new SqlError(195, $"'{fc.FunctionName.Value}' is not a recognized built-in function name.");
        }
    }

    /// <summary>(SELECT expr ... FOR XML PATH(''), TYPE).value('text()[1]', ...): the string-aggregation idiom.</summary>
    X ForXml(ScalarExpression e)
    {
        while (e is ParenthesisExpression pe) e = pe.Expression;
        if (e is not ScalarSubquery sq || sq.QueryExpression is not QuerySpecification qs || qs.ForClause is not XmlForClause)
            throw new SqlError(50000, "Only the (SELECT ... FOR XML PATH('')).value(...) idiom is supported by the stand-in.");
        positional = true;
        var (sql, cols) = Spec(qs, null, false);
        // concatenate the columns of each row (NULLs count as empty), then the rows in their order
        return new X($"(SELECT group_concat(\"__x\", '') FROM (SELECT {string.Join(" || ", cols.Select((c, i) => $"ifnull(\"__c{i}\", '')"))} AS \"__x\" FROM ({sql})))", ST.NVarMax);
    }

    // ================= predicates =================
    public string B(BooleanExpression b)
    {
        switch (b)
        {
            case BooleanComparisonExpression c:
                {
                    string op = c.ComparisonType switch {
                        BooleanComparisonType.Equals => "=", BooleanComparisonType.GreaterThan => ">", BooleanComparisonType.LessThan => "<",
                        BooleanComparisonType.GreaterThanOrEqualTo => ">=", BooleanComparisonType.LessThanOrEqualTo => "<=",
                        BooleanComparisonType.NotEqualToBrackets or BooleanComparisonType.NotEqualToExclamation => "<>",
                        BooleanComparisonType.NotLessThan => ">=", BooleanComparisonType.NotGreaterThan => "<=", _ => throw NotSupported(c) };
                    return Cmp(E(c.FirstExpression), E(c.SecondExpression), op);
                }
            case BooleanBinaryExpression bb: return "(" + B(bb.FirstExpression) + (bb.BinaryExpressionType == BooleanBinaryExpressionType.And ? " AND " : " OR ") + B(bb.SecondExpression) + ")";
            case BooleanNotExpression nb: return "NOT (" + B(nb.Expression) + ")";
            case BooleanParenthesisExpression pb: return "(" + B(pb.Expression) + ")";
            case BooleanIsNullExpression isn: return E(isn.Expression).Sql + (isn.IsNot ? " IS NOT NULL" : " IS NULL");
            case InPredicate ip:
                {
                    var x = E(ip.Expression);
                    string rhs;
                    if (ip.Subquery != null) rhs = Query(ip.Subquery.QueryExpression).Sql;
                    else rhs = string.Join(", ", ip.Values.Select(v => Side(E(v), x)));
                    return x.Sql + (x.T.IsString ? " COLLATE CI" : "") + (ip.NotDefined ? " NOT IN (" : " IN (") + rhs + ")";
                }
            case LikePredicate lp:
                return E(lp.FirstExpression).Sql + (lp.NotDefined ? " NOT LIKE " : " LIKE ") + E(lp.SecondExpression).Sql + (lp.EscapeExpression != null ? " ESCAPE " + E(lp.EscapeExpression).Sql : "");
            case ExistsPredicate ep: return "EXISTS (" + Query(ep.Subquery.QueryExpression).Sql + ")";
            case BooleanTernaryExpression bt:
                {
                    var a = E(bt.FirstExpression); var lo = E(bt.SecondExpression); var hi = E(bt.ThirdExpression);
                    bool str = a.T.IsString && lo.T.IsString && hi.T.IsString;
                    return Side(a, lo) + (str ? " COLLATE CI" : "") + (bt.TernaryExpressionType == BooleanTernaryExpressionType.NotBetween ? " NOT BETWEEN " : " BETWEEN ") + Side(lo, a) + " AND " + Side(hi, a);
                }
            default: throw NotSupported(b);
        }
    }
    /// <summary>A comparison with SQL Server's implicit conversions (string to date/number) and its case-insensitive collation.</summary>
    string Cmp(X a, X b, string op) => Side(a, b) + " " + op + " " + Side(b, a) + (a.T.IsString && b.T.IsString ? " COLLATE CI" : "");
    static string Side(X x, X other)
    {
        if (x.T.IsDate && other.T.IsDate && x.T.K != other.T.K) return $"tsql_datetime({x.Sql}, 0, 'DateTime')";
        if (x.T.IsString && other.T.IsDate) return $"tsql_datetime({x.Sql}, 0, '{(other.T.K == K.Date ? "Date" : "DateTime")}')";
        if (x.T.IsString && other.T.IsNumeric) return other.T.K == K.Bit ? $"tsql_bit({x.Sql})" : $"tsql_num({x.Sql})";
        return x.Sql;
    }

    static SqlError NotSupported(TSqlFragment f) => new(50000, $"{f.GetType().Name} is not supported by the SQL Server stand-in (near line {f.StartLine}).");
}
