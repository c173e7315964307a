// Stand-in for Microsoft SQL Server used for development and tests (not a product):
// SQL Server data types, how their values are stored in SQLite, and the T-SQL functions
// registered on each SQLite connection.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public enum K { Unknown, Null, Bit, TinyInt, SmallInt, Int, BigInt, Real, Float, Decimal, Money,
    DateTime, Date, NVarChar, VarChar, NChar, Char, NText, Text, VarBinary, Binary, Image, Guid }

/// <summary>A SQL Server type: Len is characters for strings, bytes for binaries, -1 for MAX.</summary>
public sealed record ST(K K, int Len = 0, byte P = 18, byte S = 0)
{
    public static readonly ST Int = new(K.Int), BigInt = new(K.BigInt), Bit = new(K.Bit), Float = new(K.Float),
        DateTime = new(K.DateTime), NVarMax = new(K.NVarChar, -1), Null = new(K.Null), Unknown = new(K.Unknown),
        Guid = new(K.Guid), SmallInt = new(K.SmallInt);
    public bool IsString => K is K.NVarChar or K.VarChar or K.NChar or K.Char or K.NText or K.Text;
    public bool IsInt => K is K.Bit or K.TinyInt or K.SmallInt or K.Int or K.BigInt;
    public bool IsNumeric => IsInt || K is K.Real or K.Float or K.Decimal or K.Money;
    public bool IsDate => K is K.DateTime or K.Date;
    public bool IsBinary => K is K.VarBinary or K.Binary or K.Image;
    public bool IsMax => Len < 0 || K is K.NText or K.Text or K.Image;
    /// <summary>Precedence used to pick the result type of an expression (higher wins, as in SQL Server).</summary>
    public int Rank => K switch {
        K.DateTime => 29, K.Date => 27, K.Float => 25, K.Real => 24, K.Decimal => 23, K.Money => 22, K.BigInt => 20, K.Int => 19,
        K.SmallInt => 18, K.TinyInt => 17, K.Bit => 16, K.NText => 15, K.Text => 14, K.Image => 13, K.Guid => 12,
        K.NVarChar => 11, K.NChar => 10, K.VarChar => 9, K.Char => 8, K.VarBinary => 7, K.Binary => 6, _ => 0 };
    public static ST Higher(ST a, ST b)
    {
        if (a.K is K.Null or K.Unknown) return b.K == K.Unknown && a.K == K.Null ? a : (b.K is K.Null or K.Unknown ? a : b);
        if (b.K is K.Null or K.Unknown) return a;
        if (a.IsString && b.IsString)
        {
            var k = (a.K is K.NVarChar or K.NChar or K.NText || b.K is K.NVarChar or K.NChar or K.NText) ? K.NVarChar : K.VarChar;
            return new ST(k, a.Len < 0 || b.Len < 0 ? -1 : Math.Max(a.Len, b.Len));
        }
        return a.Rank >= b.Rank ? a : b;
    }
    /// <summary>SQLite column declaration for this type (INT keeps INTEGER affinity without becoming a rowid alias).</summary>
    public string SqliteDecl => K switch {
        K.Bit or K.TinyInt or K.SmallInt or K.Int or K.BigInt => "INT",
        K.Real or K.Float => "REAL", K.Decimal or K.Money => "NUMERIC", K.VarBinary or K.Binary or K.Image => "BLOB", K.DateTime or K.Date => "TEXT",
        _ => "TEXT COLLATE CI" };
    public override string ToString() => K + (IsString || IsBinary ? "(" + (Len < 0 ? "max" : Len.ToString()) + ")" : K == K.Decimal ? $"({P},{S})" : "");

    public static ST FromDataType(DataTypeReference d)
    {
        if (d is SqlDataTypeReference s)
        {
            // A missing length gives 1 here in every use, as SQL Server does in declarations,
            // whereas SQL Server uses 30 for char, varchar, nchar, nvarchar, binary and varbinary
            // written without a length in CAST and CONVERT.
            int Arg(int i, int def) => s.Parameters.Count > i ? (s.Parameters[i] is MaxLiteral ? -1 : int.Parse(s.Parameters[i].Value)) : def;
            // Types not matched here, such as smalldatetime, datetime2, time, smallmoney and xml,
            // raise error 2715, while SQL Server accepts them.
            return s.SqlDataTypeOption switch {
                SqlDataTypeOption.Int => Int, SqlDataTypeOption.BigInt => BigInt, SqlDataTypeOption.SmallInt => SmallInt,
                SqlDataTypeOption.TinyInt => new(K.TinyInt), SqlDataTypeOption.Bit => Bit,
                SqlDataTypeOption.Float => Arg(0, 53) <= 24 ? new(K.Real) : Float, SqlDataTypeOption.Real => new(K.Real),
                SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric => new(K.Decimal, 0, (byte)Arg(0, 18), (byte)Arg(1, 0)),
                SqlDataTypeOption.Money => new(K.Money, 0, 19, 4), SqlDataTypeOption.DateTime => DateTime, SqlDataTypeOption.Date => new(K.Date),
                SqlDataTypeOption.NVarChar => new(K.NVarChar, Arg(0, 1)), SqlDataTypeOption.VarChar => new(K.VarChar, Arg(0, 1)),
                SqlDataTypeOption.NChar => new(K.NChar, Arg(0, 1)), SqlDataTypeOption.Char => new(K.Char, Arg(0, 1)),
                SqlDataTypeOption.NText => new(K.NText, -1), SqlDataTypeOption.Text => new(K.Text, -1),
                SqlDataTypeOption.VarBinary => new(K.VarBinary, Arg(0, 1)), SqlDataTypeOption.Binary => new(K.Binary, Arg(0, 1)),
                SqlDataTypeOption.Image => new(K.Image, -1), SqlDataTypeOption.UniqueIdentifier => Guid,
                _ => throw new SqlError(2715, $"Column, parameter, or variable: cannot find data type {s.SqlDataTypeOption}.")
            };
        }
        throw new SqlError(2715, $"Column, parameter, or variable: cannot find data type {d.Name.BaseIdentifier.Value}.");
    }

    // ---- value conversions: SQLite storage <-> CLR values of this type ----

    /// <summary>Converts any value (CLR or SQLite storage) to this type's SQLite storage form.</summary>
    public object ToStorage(object v)
    {
        if (v == null || v is DBNull) return null;
        switch (K)
        {
            case K.Bit: return Fn.ToBit(v);
            // Integers are not range-checked against their kind, so 300 is kept for a tinyint
            // column, where SQL Server raises an arithmetic overflow error.
            case K.TinyInt: case K.SmallInt: case K.Int: case K.BigInt: return Fn.ToLong(v, this);
            case K.Real: case K.Float: return Fn.ToDouble(v);
            // Decimal and money values are kept as a double rounded half to even, so only about 15
            // significant digits survive and 2.5 into decimal(1,0) stores 2; SQL Server keeps up
            // to 38 exact digits and rounds halves away from zero, giving 3.
            case K.Decimal: case K.Money: return Math.Round(Fn.ToDouble(v), S);
            case K.Date: return Fn.ToDate(v).ToString("yyyy-MM-dd");
            case K.DateTime: return Fn.DtText(Fn.ToDate(v));
            case K.Guid: return (v is Guid g ? g : v is byte[] b ? new Guid(b) : System.Guid.Parse(v.ToString()!)).ToString().ToUpperInvariant();
            case K.VarBinary: case K.Binary: case K.Image: return v is byte[] ? v : v is string s ? Encoding.Unicode.GetBytes(s) : v;
            case K.Unknown: case K.Null: return v switch { bool bo => bo ? 1L : 0L, int i => (long)i, short sh => (long)sh, byte by => (long)by,
                decimal m => (double)m, float f => (double)f, DateTime dt => Fn.DtText(dt), Guid gu => gu.ToString().ToUpperInvariant(), _ => v };
            default:
                var str = Fn.ToText(v);
                return Len > 0 && str.Length > Len ? str[..Len] : str;
        }
    }

    /// <summary>Converts SQLite storage to the CLR value written on the wire for this type.</summary>
    public object ToClr(object v)
    {
        if (v == null || v is DBNull) return null;
        return K switch {
            K.Bit => Fn.ToBit(v) != 0, K.TinyInt => (byte)Fn.ToLong(v, this), K.SmallInt => (short)Fn.ToLong(v, this),
            K.Int => (int)Fn.ToLong(v, this), K.BigInt => Fn.ToLong(v, this),
            K.Real => (float)Fn.ToDouble(v), K.Float => Fn.ToDouble(v),
            K.Decimal or K.Money => Math.Round(v is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture), S),
            K.DateTime or K.Date => Fn.ToDate(v),
            K.Guid => v is byte[] b ? new Guid(b) : System.Guid.Parse(v.ToString()!),
            K.VarBinary or K.Binary or K.Image => v is byte[] ? v : Encoding.UTF8.GetBytes(Fn.ToText(v)),
            _ => Fn.ToText(v) };
    }

    /// <summary>A type for a value whose SQL type is not known (from its SQLite storage class).</summary>
    public static ST OfValue(object v) => v switch {
        long l => l is >= int.MinValue and <= int.MaxValue ? Int : BigInt, double => Float, byte[] => new(K.VarBinary, -1),
        string => NVarMax, _ => Int };
}

/// <summary>An error reported to the client as a SQL Server error (number, message).</summary>
public sealed class SqlError : Exception
{
    [ThreadStatic] public static SqlError Last; // raised inside a SQLite function: SQLite only keeps the message
    public int Number { get; } public int Class { get; }
    public SqlError(int number, string message, int cls = 16) : base(message) { Number = number; Class = cls; Last = this; }
}

/// <summary>T-SQL functions and conversions registered on SQLite connections.</summary>
public static class Fn
{
    static readonly CompareInfo Cmp = CultureInfo.GetCultureInfo("fr-FR").CompareInfo;
    public static int Collate(string a, string b) => Cmp.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);
    static bool Null(object v) => v == null || v is DBNull;

    public static string ToText(object v) => v switch {
        string s => s, double d => FloatText(d), float f => FloatText(f), decimal m => m.ToString(CultureInfo.InvariantCulture),
        byte[] b => Encoding.Unicode.GetString(b), bool bo => bo ? "1" : "0", DateTime dt => DtText(dt),
        IFormattable f2 => f2.ToString(null, CultureInfo.InvariantCulture), _ => v.ToString()! };
    /// <summary>
    /// Floats become their round-trip text, so 1234567.5 gives "1234567.5"; SQL Server's default
    /// float-to-string style keeps at most 6 digits and switches to scientific notation, giving
    /// 1.23457e+006.
    /// </summary>
    static string FloatText(double d) => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);

    public static long ToBit(object v) => v switch {
        long l => l != 0 ? 1 : 0, double d => d != 0 ? 1 : 0, bool b => b ? 1 : 0, int i => i != 0 ? 1 : 0,
        string s => s.Trim().ToLowerInvariant() switch { "true" => 1, "false" => 0,
            var t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? (x != 0 ? 1 : 0) : throw Conv(s, "bit") },
        _ => Convert.ToInt64(v) != 0 ? 1 : 0 };

    public static long ToLong(object v, ST t = null)
    {
        string tn = t == null ? "int" : t.K.ToString().ToLowerInvariant();
        switch (v)
        {
            case long l: return l;
            case double d: return (long)Math.Truncate(d);
            case bool b: return b ? 1 : 0;
            case string s:
                var st = s.Trim();
                if (long.TryParse(st, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var r)) return r;
                if (st.Length == 0) return 0;
                throw Conv(s, tn);
            // The day count is truncated, so 1900-01-02 18:00 gives 1; SQL Server rounds a
            // datetime to the nearest day when casting it to int and gives 2.
            case DateTime dt: return (long)(dt - new DateTime(1900, 1, 1)).TotalDays;
            default: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
    }
    public static double ToDouble(object v) => v switch {
        double d => d, long l => l, string s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x
            : s.Trim().Length == 0 ? 0 : throw Conv(s, "numeric"), _ => Convert.ToDouble(v, CultureInfo.InvariantCulture) };
    static SqlError Conv(string s, string type) => new(245, $"Conversion failed when converting the nvarchar value '{s}' to data type {type}.");

    /// <summary>Storage text of a DATETIME, rounded like SQL Server to 1/300 s.</summary>
    public static string DtText(DateTime d)
    {
        long ticks = d.Ticks % TimeSpan.TicksPerSecond;
        long n300 = (long)Math.Round(ticks * 300.0 / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
        d = d.AddTicks(-ticks).AddTicks((long)Math.Round(n300 * TimeSpan.TicksPerSecond / 300.0));
        // The fff format truncates the rounded time: a fraction of 2/300 s becomes 66667 ticks and
        // prints .006, where SQL Server shows .007.
        return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy/MM/dd HH:mm:ss.FFFFFFF", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd",
        "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyyMMdd HH:mm:ss", "yyyyMMdd", "HH:mm:ss.FFFFFFF", "HH:mm:ss", "yyyy-M-d H:m:s.FFFFFFF", "yyyy-M-d H:m:s", "yyyy-M-d" };
    static readonly Regex ColonMs = new(@"^(.*\d\d:\d\d:\d\d):(\d{1,3})$");

    /// <summary>Parses a date/time from a string (any common SQL Server literal form) or passes DateTime through.</summary>
    public static DateTime ToDate(object v)
    {
        if (v is DateTime d) return d;
        if (v is long or double) return new DateTime(1900, 1, 1).AddDays(ToDouble(v));
        var s = ToText(v).Trim();
        var m = ColonMs.Match(s);
        if (m.Success) s = m.Groups[1].Value + "." + m.Groups[2].Value.PadLeft(3, '0');
        var ci = CultureInfo.InvariantCulture;
        if (DateTime.TryParseExact(s, DateFormats, ci, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        if (DateTime.TryParse(s, ci, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
    }

    /// <summary>CONVERT(varchar, x, style) / CAST(x AS varchar): text of a value whose source kind is known.</summary>
    public static string ToStr(object v, string srcKind, long style, long scale)
    {
        if (Null(v)) return null;
        if (srcKind is "DateTime" or "Date")
        {
            var d = ToDate(v);
            // Only styles 103, 111, 112, 120 and 121 are honoured; any other style, including the
            // 0 used by CAST, gives ISO text, where SQL Server's style 0 for datetime gives the
            // "mon dd yyyy hh:miAM" form.
            return style switch { 103 => d.ToString("dd/MM/yyyy"), 111 => d.ToString("yyyy/MM/dd"), 112 => d.ToString("yyyyMMdd"),
                120 => d.ToString("yyyy-MM-dd HH:mm:ss"), 121 => d.ToString("yyyy-MM-dd HH:mm:ss.fff"), _ => d.ToString(srcKind == "Date" ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss.fff") };
        }
        if (srcKind is "Decimal" or "Money") return ToDouble(v).ToString("F" + (srcKind == "Decimal" ? scale : 2), CultureInfo.InvariantCulture);
        return srcKind == "Bit" ? ToBit(v).ToString() : ToText(v);
    }

    public static string Substring(string s, long start, long len)
    {
        if (len < 0) throw new SqlError(537, "Invalid length parameter passed to the LEFT or SUBSTRING function.");
        long end = start + len; // exclusive, 1-based
        long from = Math.Max(start, 1);
        if (end <= from || from > s.Length) return "";
        end = Math.Min(end, s.Length + 1);
        return s.Substring((int)from - 1, (int)(end - from));
    }
    static int IndexCI(string s, string find, int from) => Cmp.IndexOf(s, find, from, CompareOptions.IgnoreCase);

    static readonly Dictionary<string, Regex> LikeCache = new();
    public static bool Like(string pattern, string value, string escape)
    {
        Regex re;
        lock (LikeCache)
            if (!LikeCache.TryGetValue(pattern + "\0" + escape, out re))
            {
                var sb = new StringBuilder("^");
                for (int i = 0; i < pattern.Length; i++)
                {
                    char c = pattern[i];
                    if (escape != null && escape.Length > 0 && c == escape[0] && i + 1 < pattern.Length) { sb.Append(Regex.Escape(pattern[++i].ToString())); continue; }
                    if (c == '%') sb.Append(".*");
                    else if (c == '_') sb.Append('.');
                    else if (c == '[')
                    {
                        int j = pattern.IndexOf(']', i + 1);
                        if (j < 0) { sb.Append("\\["); continue; }
                        var cls = pattern.Substring(i + 1, j - i - 1);
                        sb.Append('[').Append(cls.StartsWith('^') ? "^" + cls[1..].Replace("\\", "\\\\") : cls.Replace("\\", "\\\\")).Append(']');
                        i = j;
                    }
                    else sb.Append(Regex.Escape(c.ToString()));
                }
                sb.Append("$");
                re = LikeCache[pattern + "\0" + escape] = new Regex(sb.ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
            }
        return re.IsMatch(value.TrimEnd(' ')) || re.IsMatch(value);
    }


    /// <summary>Registers the T-SQL functions and the case-insensitive collation CI on a connection.</summary>
    public static void Register(SqliteConnection c)
    {
        c.CreateCollation("CI", (a, b) => Collate(a, b));
        c.CreateFunction("tsql_getdate", () => DtText(DateTime.Now), false);
        c.CreateFunction("tsql_newid", () => Guid.NewGuid().ToString().ToUpperInvariant(), false);
        c.CreateFunction("like", (string p, string v) => p == null || v == null ? (long?)null : Like(p, v, null) ? 1 : 0);
        c.CreateFunction("like", (string p, string v, string e) => p == null || v == null ? (long?)null : Like(p, v, e) ? 1 : 0);
        c.CreateFunction("tsql_substring", (object s, object a, object l) => Null(s) || Null(a) || Null(l) ? null : Substring(ToText(s), ToLong(a), ToLong(l)));
        c.CreateFunction("tsql_charindex", (object f, object s, object st) => Null(f) || Null(s) ? (long?)null
            : ToText(f).Length == 0 ? 0 : IndexCI(ToText(s), ToText(f), Math.Min(Math.Max((int)(Null(st) ? 1 : ToLong(st)), 1) - 1, ToText(s).Length)) + 1);
        c.CreateFunction("tsql_stuff", (object s, object st, object l, object r) => {
            if (Null(s) || Null(st) || Null(l)) return null; var str = ToText(s); long a = ToLong(st), n = ToLong(l);
            if (a < 1 || a > str.Length || n < 0) return null; n = Math.Min(n, str.Length - a + 1);
            return str[..(int)(a - 1)] + (Null(r) ? "" : ToText(r)) + str[(int)(a - 1 + n)..]; });
        c.CreateFunction("tsql_len", (object s) => Null(s) ? (long?)null : ToText(s).TrimEnd(' ').Length);
        c.CreateFunction("tsql_replace", (object s, object f, object r) => Null(s) || Null(f) || Null(r) ? null
            : ToText(f).Length == 0 ? ToText(s) : Regex.Replace(ToText(s), Regex.Escape(ToText(f)), ToText(r).Replace("$", "$$"), RegexOptions.IgnoreCase));
        c.CreateFunction("tsql_add", (object a, object b) => Null(a) || Null(b) ? null
            : a is string sa && b is string sb ? sa + sb : a is long la && b is long lb ? la + lb : (object)(ToDouble(a) + ToDouble(b)));
        c.CreateFunction("tsql_int", (object v) => Null(v) ? (long?)null : ToLong(v is double d ? Math.Truncate(d) : v is string s && s.Contains('.') ? throw Conv(s, "int") : v));
        c.CreateFunction("tsql_bit", (object v) => Null(v) ? (long?)null : ToBit(v));
        c.CreateFunction("tsql_float", (object v) => Null(v) ? (double?)null : ToDouble(v));
        c.CreateFunction("tsql_decimal", (object v, long s) => Null(v) ? (double?)null : Math.Round(ToDouble(v), (int)s, MidpointRounding.AwayFromZero));
        c.CreateFunction("tsql_datetime", (object v, long style, string kind) => Null(v) ? null
            : kind == "Date" ? ToDate(v).ToString("yyyy-MM-dd") : DtText(ToDate(v)));
        c.CreateFunction("tsql_str", (object v, string kind, long style, long scale, long len) => {
            var s = ToStr(v, kind, style, scale); return s != null && len > 0 && s.Length > len ? s[..(int)len] : s; });
        c.CreateFunction("tsql_guid", (object v) => Null(v) ? null : Guid.Parse(ToText(v)).ToString().ToUpperInvariant());
        c.CreateFunction("tsql_num", (object v) => Null(v) ? null : v is long or double ? v
            : long.TryParse(ToText(v).Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var l) ? l
            : double.TryParse(ToText(v).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : v); // not numeric: left as text, equal to no number
        c.CreateFunction("tsql_chk", (object v, long len, string table, string col) => v is string s && s.TrimEnd(' ').Length > len
            ? throw new SqlError(2628, $"String or binary data would be truncated in table '{table}', column '{col}'. Truncated value: '{s[..(int)len]}'.") : v);
    }
}
