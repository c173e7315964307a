// Stand-in for Microsoft SQL Server used for development and tests (not a product):
// SQL Server data types, how their values are stored in SQLite, and the T-SQL functions
// registered on each SQLite connection.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn;

public enum K { Unknown, Null, Bit, TinyInt, SmallInt, Int, BigInt, Real, Float, Decimal, Money, SmallMoney,
    DateTime, SmallDateTime, Date, DateTime2, Time, NVarChar, VarChar, NChar, Char, NText, Text,
    VarBinary, Binary, Image, Guid }

/// <summary>A SQL Server type: Len is characters for strings, bytes for binaries, -1 for MAX.</summary>
public sealed record ST(K K, int Len = 0, byte P = 18, byte S = 0)
{
    public static readonly ST Int = new(K.Int), BigInt = new(K.BigInt), Bit = new(K.Bit), Float = new(K.Float),
        DateTime = new(K.DateTime), NVarMax = new(K.NVarChar, -1), Null = new(K.Null), Unknown = new(K.Unknown),
        Guid = new(K.Guid), SmallInt = new(K.SmallInt);
    public bool IsString => K is K.NVarChar or K.VarChar or K.NChar or K.Char or K.NText or K.Text;
    public bool IsInt => K is K.Bit or K.TinyInt or K.SmallInt or K.Int or K.BigInt;
    public bool IsNumeric => IsInt || K is K.Real or K.Float or K.Decimal or K.Money or K.SmallMoney;
    public bool IsDate => K is K.DateTime or K.SmallDateTime or K.Date or K.DateTime2 or K.Time;
    public bool IsBinary => K is K.VarBinary or K.Binary or K.Image;
    public bool IsMax => Len < 0 || K is K.NText or K.Text or K.Image;
    /// <summary>Precedence used to pick the result type of an expression (higher wins, as in SQL Server).</summary>
    public int Rank => K switch {
        K.DateTime2 => 30, K.DateTime => 29, K.SmallDateTime => 28, K.Date => 27, K.Time => 26,
        K.Float => 25, K.Real => 24, K.Decimal => 23, K.Money => 22, K.SmallMoney => 21, K.BigInt => 20, K.Int => 19,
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
        K.Real or K.Float => "REAL", K.Decimal or K.Money or K.SmallMoney => "NUMERIC",
        K.VarBinary or K.Binary or K.Image => "BLOB",
        K.DateTime or K.SmallDateTime or K.Date or K.DateTime2 or K.Time => "TEXT",
        _ => "TEXT COLLATE CI" };
    public override string ToString() => K + (IsString || IsBinary ? "(" + (Len < 0 ? "max" : Len.ToString()) + ")" : K == K.Decimal ? $"({P},{S})" : "");

    public static ST FromDataType(DataTypeReference d)
    {
        if (d is SqlDataTypeReference s)
        {
            int Arg(int i, int def) => s.Parameters.Count > i ? (s.Parameters[i] is MaxLiteral ? -1 : int.Parse(s.Parameters[i].Value)) : def;
            return s.SqlDataTypeOption switch {
                SqlDataTypeOption.Int => Int, SqlDataTypeOption.BigInt => BigInt, SqlDataTypeOption.SmallInt => SmallInt,
                SqlDataTypeOption.TinyInt => new(K.TinyInt), SqlDataTypeOption.Bit => Bit,
                SqlDataTypeOption.Float => Arg(0, 53) <= 24 ? new(K.Real) : Float, SqlDataTypeOption.Real => new(K.Real),
                SqlDataTypeOption.Decimal or SqlDataTypeOption.Numeric => new(K.Decimal, 0, (byte)Arg(0, 18), (byte)Arg(1, 0)),
                SqlDataTypeOption.Money => new(K.Money, 0, 19, 4), SqlDataTypeOption.SmallMoney => new(K.SmallMoney, 0, 10, 4),
                SqlDataTypeOption.DateTime => DateTime, SqlDataTypeOption.SmallDateTime => new(K.SmallDateTime),
                SqlDataTypeOption.Date => new(K.Date), SqlDataTypeOption.DateTime2 => new(K.DateTime2, 0, 27, (byte)Arg(0, 7)),
                SqlDataTypeOption.Time => new(K.Time, 0, 16, (byte)Arg(0, 7)),
                SqlDataTypeOption.NVarChar => new(K.NVarChar, Arg(0, 1)), SqlDataTypeOption.VarChar => new(K.VarChar, Arg(0, 1)),
                SqlDataTypeOption.NChar => new(K.NChar, Arg(0, 1)), SqlDataTypeOption.Char => new(K.Char, Arg(0, 1)),
                SqlDataTypeOption.NText => new(K.NText, -1), SqlDataTypeOption.Text => new(K.Text, -1),
                SqlDataTypeOption.VarBinary => new(K.VarBinary, Arg(0, 1)), SqlDataTypeOption.Binary => new(K.Binary, Arg(0, 1)),
                SqlDataTypeOption.Image => new(K.Image, -1), SqlDataTypeOption.UniqueIdentifier => Guid,
                SqlDataTypeOption.Sql_Variant => NVarMax,
                _ => throw new SqlError(2715, $"Column, parameter, or variable: cannot find data type {s.SqlDataTypeOption}.")
            };
        }
        var name = d.Name.BaseIdentifier.Value.ToLowerInvariant();
        return name switch { "sysname" => new(K.NVarChar, 128), "xml" => NVarMax,
            _ => throw new SqlError(2715, $"Column, parameter, or variable: cannot find data type {d.Name.BaseIdentifier.Value}.") };
    }

    // ---- value conversions: SQLite storage <-> CLR values of this type ----

    /// <summary>Converts any value (CLR or SQLite storage) to this type's SQLite storage form.</summary>
    public object ToStorage(object v)
    {
        if (v == null || v is DBNull) return null;
        switch (K)
        {
            case K.Bit: return Fn.ToBit(v);
            case K.TinyInt: case K.SmallInt: case K.Int: case K.BigInt: return Fn.ToLong(v, this);
            case K.Real: case K.Float: return Fn.ToDouble(v);
            case K.Decimal: case K.Money: case K.SmallMoney: return Math.Round(Fn.ToDouble(v), S);
            case K.Date: return Fn.ToDate(v).ToString("yyyy-MM-dd");
            case K.DateTime: case K.SmallDateTime: case K.DateTime2: return Fn.DtText(Fn.ToDate(v), K == K.DateTime);
            case K.Time: return Fn.ToDate(v).ToString("HH:mm:ss.fffffff");
            case K.Guid: return (v is Guid g ? g : v is byte[] b ? new Guid(b) : System.Guid.Parse(v.ToString()!)).ToString().ToUpperInvariant();
            case K.VarBinary: case K.Binary: case K.Image: return v is byte[] ? v : v is string s ? Encoding.Unicode.GetBytes(s) : v;
            case K.Unknown: case K.Null: return v switch { bool bo => bo ? 1L : 0L, int i => (long)i, short sh => (long)sh, byte by => (long)by,
                decimal m => (double)m, float f => (double)f, DateTime dt => Fn.DtText(dt, true), Guid gu => gu.ToString().ToUpperInvariant(), _ => v };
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
            K.Decimal or K.Money or K.SmallMoney => Math.Round(v is string s ? decimal.Parse(s, CultureInfo.InvariantCulture) : Convert.ToDecimal(v, CultureInfo.InvariantCulture), S),
            K.DateTime or K.SmallDateTime or K.Date or K.DateTime2 or K.Time => Fn.ToDate(v),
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
public sealed class SqlError(int number, string message, int cls = 16) : Exception(message)
{
    public int Number => number; public int Class => cls;
}

/// <summary>T-SQL functions and conversions registered on SQLite connections.</summary>
public static class Fn
{
    static readonly CompareInfo Cmp = CultureInfo.GetCultureInfo("fr-FR").CompareInfo;
    public static int Collate(string a, string b) => Cmp.Compare(a.TrimEnd(' '), b.TrimEnd(' '), CompareOptions.IgnoreCase | CompareOptions.IgnoreKanaType | CompareOptions.IgnoreWidth);
    public static int DateFormatDmy; // unused default: ymd/mdy handled by parser formats
    static bool Null(object v) => v == null || v is DBNull;

    public static string ToText(object v) => v switch {
        string s => s, double d => FloatText(d), float f => FloatText(f), decimal m => m.ToString(CultureInfo.InvariantCulture),
        byte[] b => Encoding.Unicode.GetString(b), bool bo => bo ? "1" : "0", DateTime dt => DtText(dt, true),
        IFormattable f2 => f2.ToString(null, CultureInfo.InvariantCulture), _ => v.ToString()! };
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
            case DateTime dt: return (long)(dt - new DateTime(1900, 1, 1)).TotalDays;
            default: return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }
    }
    public static double ToDouble(object v) => v switch {
        double d => d, long l => l, string s => double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x
            : s.Trim().Length == 0 ? 0 : throw Conv(s, "numeric"), _ => Convert.ToDouble(v, CultureInfo.InvariantCulture) };
    static SqlError Conv(string s, string type) => new(245, $"Conversion failed when converting the nvarchar value '{s}' to data type {type}.");

    public static string DtText(DateTime d, bool round300)
    {
        if (round300) // DATETIME keeps 1/300 s
        {
            long ticks = d.Ticks % TimeSpan.TicksPerSecond;
            long n300 = (long)Math.Round(ticks * 300.0 / TimeSpan.TicksPerSecond, MidpointRounding.AwayFromZero);
            d = d.AddTicks(-ticks).AddTicks((long)Math.Round(n300 * TimeSpan.TicksPerSecond / 300.0));
        }
        return d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
    }
    static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
        "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy/MM/dd HH:mm:ss.FFFFFFF", "yyyy/MM/dd HH:mm:ss", "yyyy/MM/dd",
        "yyyyMMdd HH:mm:ss.FFFFFFF", "yyyyMMdd HH:mm:ss", "yyyyMMdd", "HH:mm:ss.FFFFFFF", "HH:mm:ss", "yyyy-M-d H:m:s.FFFFFFF", "yyyy-M-d H:m:s", "yyyy-M-d" };
    static readonly string[] DmyFormats = { "dd/MM/yyyy HH:mm:ss.FFFFFFF", "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy HH:mm", "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy", "dd.MM.yyyy" };
    static readonly string[] MdyFormats = { "MM/dd/yyyy HH:mm:ss.FFFFFFF", "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy", "M/d/yyyy" };
    static readonly Regex ColonMs = new(@"^(.*\d\d:\d\d:\d\d):(\d{1,3})$");

    /// <summary>Parses a date/time from a string (any common SQL Server literal form) or passes DateTime through.</summary>
    public static DateTime ToDate(object v, int style = 0)
    {
        if (v is DateTime d) return d;
        if (v is long or double) return new DateTime(1900, 1, 1).AddDays(ToDouble(v));
        var s = ToText(v).Trim();
        var m = ColonMs.Match(s);
        if (m.Success) s = m.Groups[1].Value + "." + m.Groups[2].Value.PadLeft(3, '0');
        var ci = CultureInfo.InvariantCulture;
        if ((style is 103 or 104 or 105 or 3 or 4 or 5) && DateTime.TryParseExact(s, DmyFormats, ci, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        if ((style is 101 or 1) && DateTime.TryParseExact(s, MdyFormats, ci, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        if (DateTime.TryParseExact(s, DateFormats, ci, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        if (DateTime.TryParseExact(s, DmyFormats, ci, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        if (DateTime.TryParse(s, ci, DateTimeStyles.AllowWhiteSpaces, out d)) return d;
        throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
    }

    static readonly string[] Mon = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
    /// <summary>CONVERT(varchar, x, style) / CAST(x AS varchar): text of a value whose source kind is known.</summary>
    public static string ToStr(object v, string srcKind, long style, long scale)
    {
        if (Null(v)) return null;
        if (srcKind is "DateTime" or "SmallDateTime" or "DateTime2" or "Date" or "Time")
        {
            var d = ToDate(v);
            return style switch {
                103 => d.ToString("dd/MM/yyyy"), 3 => d.ToString("dd/MM/yy"), 104 => d.ToString("dd.MM.yyyy"), 105 => d.ToString("dd-MM-yyyy"),
                101 => d.ToString("MM/dd/yyyy"), 111 => d.ToString("yyyy/MM/dd"), 112 => d.ToString("yyyyMMdd"),
                108 or 8 or 24 => d.ToString("HH:mm:ss"), 120 or 20 => d.ToString("yyyy-MM-dd HH:mm:ss"),
                121 or 21 or 25 => d.ToString("yyyy-MM-dd HH:mm:ss.fff"), 126 or 127 => d.ToString("yyyy-MM-ddTHH:mm:ss.fff"),
                23 => d.ToString("yyyy-MM-dd"),
                _ => srcKind == "Date" ? d.ToString("yyyy-MM-dd") :
                     $"{Mon[d.Month - 1]} {d.Day,2} {d.Year} {(d.Hour % 12 == 0 ? 12 : d.Hour % 12),2}:{d.Minute:00}{(d.Hour < 12 ? "AM" : "PM")}" };
        }
        if (srcKind is "Decimal" or "Money" or "SmallMoney") return ToDouble(v).ToString("F" + (srcKind == "Decimal" ? scale : 2), CultureInfo.InvariantCulture);
        if (srcKind is "Float" or "Real")
        {
            var x = ToDouble(v);
            return x == Math.Floor(x) && Math.Abs(x) < 1e6 ? x.ToString("0", CultureInfo.InvariantCulture) : x.ToString("G6", CultureInfo.InvariantCulture).Replace("E+0", "e+00").Replace("E-0", "e-00");
        }
        if (srcKind == "Bit") return ToBit(v).ToString();
        return ToText(v);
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

    static long DatePart(string part, DateTime d) => part switch {
        "year" or "yy" or "yyyy" => d.Year, "month" or "mm" or "m" => d.Month, "day" or "dd" or "d" => d.Day,
        "hour" or "hh" => d.Hour, "minute" or "mi" or "n" => d.Minute, "second" or "ss" or "s" => d.Second,
        "millisecond" or "ms" => d.Millisecond, "dayofyear" or "dy" or "y" => d.DayOfYear, "weekday" or "dw" => (int)d.DayOfWeek + 1,
        "quarter" or "qq" or "q" => (d.Month - 1) / 3 + 1, "week" or "wk" or "ww" => CultureInfo.InvariantCulture.Calendar.GetWeekOfYear(d, CalendarWeekRule.FirstDay, DayOfWeek.Sunday),
        _ => throw new SqlError(155, $"'{part}' is not a recognized datepart option.") };
    static DateTime DateAdd(string part, long n, DateTime d) => part switch {
        "year" or "yy" or "yyyy" => d.AddYears((int)n), "month" or "mm" or "m" => d.AddMonths((int)n), "quarter" or "qq" or "q" => d.AddMonths(3 * (int)n),
        "day" or "dd" or "d" or "dayofyear" or "dy" or "y" or "weekday" or "dw" => d.AddDays(n), "week" or "wk" or "ww" => d.AddDays(7 * n),
        "hour" or "hh" => d.AddHours(n), "minute" or "mi" or "n" => d.AddMinutes(n), "second" or "ss" or "s" => d.AddSeconds(n),
        "millisecond" or "ms" => d.AddMilliseconds(n), _ => throw new SqlError(155, $"'{part}' is not a recognized dateadd option.") };
    static long DateDiff(string part, DateTime a, DateTime b) => part switch {
        "year" or "yy" or "yyyy" => b.Year - a.Year, "month" or "mm" or "m" => (b.Year - a.Year) * 12 + b.Month - a.Month,
        "quarter" or "qq" or "q" => (b.Year - a.Year) * 4 + (b.Month - 1) / 3 - (a.Month - 1) / 3,
        "day" or "dd" or "d" or "dayofyear" or "dy" or "y" => (long)(b.Date - a.Date).TotalDays, "week" or "wk" or "ww" => (long)((b.Date.AddDays(-(int)b.DayOfWeek)) - a.Date.AddDays(-(int)a.DayOfWeek)).TotalDays / 7,
        "hour" or "hh" => (long)(Trunc(b, TimeSpan.TicksPerHour) - Trunc(a, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour,
        "minute" or "mi" or "n" => (long)(Trunc(b, TimeSpan.TicksPerMinute) - Trunc(a, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute,
        "second" or "ss" or "s" => (long)(Trunc(b, TimeSpan.TicksPerSecond) - Trunc(a, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond,
        "millisecond" or "ms" => (long)(b - a).TotalMilliseconds, _ => throw new SqlError(155, $"'{part}' is not a recognized datediff option.") };
    static long Trunc(DateTime d, long unit) => d.Ticks - d.Ticks % unit;

    /// <summary>Registers the T-SQL functions and the case-insensitive collation CI on a connection.</summary>
    public static void Register(SqliteConnection c)
    {
        c.CreateCollation("CI", (a, b) => Collate(a, b));
        c.CreateFunction("tsql_getdate", () => DtText(DateTime.Now, true), false);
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
        c.CreateFunction("tsql_datalength", (object s) => Null(s) ? (long?)null : s is byte[] b ? b.Length : s is string t ? t.Length * 2 : 8);
        c.CreateFunction("tsql_left", (object s, object n) => Null(s) || Null(n) ? null : Substring(ToText(s), 1, ToLong(n)));
        c.CreateFunction("tsql_right", (object s, object n) => { if (Null(s) || Null(n)) return null; var t = ToText(s); var k = (int)Math.Min(ToLong(n), t.Length);
            if (k < 0) throw new SqlError(536, "Invalid length parameter passed to the RIGHT function."); return t[^k..]; });
        c.CreateFunction("tsql_upper", (object s) => Null(s) ? null : ToText(s).ToUpperInvariant());
        c.CreateFunction("tsql_lower", (object s) => Null(s) ? null : ToText(s).ToLowerInvariant());
        c.CreateFunction("tsql_replace", (object s, object f, object r) => Null(s) || Null(f) || Null(r) ? null
            : ToText(f).Length == 0 ? ToText(s) : Regex.Replace(ToText(s), Regex.Escape(ToText(f)), ToText(r).Replace("$", "$$"), RegexOptions.IgnoreCase));
        c.CreateFunction("tsql_replicate", (object s, object n) => Null(s) || Null(n) || ToLong(n) < 0 ? null : string.Concat(Enumerable.Repeat(ToText(s), (int)ToLong(n))));
        c.CreateFunction("tsql_reverse", (object s) => Null(s) ? null : new string(ToText(s).Reverse().ToArray()));
        c.CreateFunction("tsql_add", (object a, object b) => Null(a) || Null(b) ? null
            : a is string sa && b is string sb ? sa + sb : a is long la && b is long lb ? la + lb : (object)(ToDouble(a) + ToDouble(b)));
        c.CreateFunction("tsql_int", (object v) => Null(v) ? (long?)null : ToLong(v is double d ? Math.Truncate(d) : v is string s && s.Contains('.') ? throw Conv(s, "int") : v));
        c.CreateFunction("tsql_bit", (object v) => Null(v) ? (long?)null : ToBit(v));
        c.CreateFunction("tsql_float", (object v) => Null(v) ? (double?)null : ToDouble(v));
        c.CreateFunction("tsql_decimal", (object v, long s) => Null(v) ? (double?)null : Math.Round(ToDouble(v), (int)s, MidpointRounding.AwayFromZero));
        c.CreateFunction("tsql_datetime", (object v, long style, string kind) => Null(v) ? null
            : kind == "Date" ? ToDate(v, (int)style).ToString("yyyy-MM-dd") : DtText(ToDate(v, (int)style), kind != "DateTime2"));
        c.CreateFunction("tsql_str", (object v, string kind, long style, long scale, long len) => {
            var s = ToStr(v, kind, style, scale); return s != null && len > 0 && s.Length > len ? s[..(int)len] : s; });
        c.CreateFunction("tsql_guid", (object v) => Null(v) ? null : Guid.Parse(ToText(v)).ToString().ToUpperInvariant());
        c.CreateFunction("tsql_datepart", (string p, object d) => Null(d) ? (long?)null : DatePart(p, ToDate(d)));
        c.CreateFunction("tsql_dateadd", (string p, object n, object d) => Null(d) || Null(n) ? null : DtText(DateAdd(p, ToLong(n), ToDate(d)), true));
        c.CreateFunction("tsql_datediff", (string p, object a, object b) => Null(a) || Null(b) ? (long?)null : DateDiff(p, ToDate(a), ToDate(b)));
        c.CreateFunction("tsql_isnumeric", (object v) => Null(v) ? 0L : v is long or double ? 1L
            : double.TryParse(ToText(v).Trim(), NumberStyles.Float | NumberStyles.AllowCurrencySymbol, CultureInfo.InvariantCulture, out _) && ToText(v).Trim().Length > 0 ? 1L : 0L);
        c.CreateFunction("tsql_round", (object v, long n) => Null(v) ? null : v is long l ? (n >= 0 ? l : (long)(Math.Round(l / Math.Pow(10, -n), MidpointRounding.AwayFromZero) * Math.Pow(10, -n)))
            : (object)Math.Round(ToDouble(v), (int)Math.Max(n, 0), MidpointRounding.AwayFromZero));
        c.CreateFunction("tsql_floor", (object v) => Null(v) ? null : v is long ? v : Math.Floor(ToDouble(v)));
        c.CreateFunction("tsql_ceiling", (object v) => Null(v) ? null : v is long ? v : Math.Ceiling(ToDouble(v)));
        c.CreateFunction("tsql_power", (object v, object p) => Null(v) || Null(p) ? (double?)null : Math.Pow(ToDouble(v), ToDouble(p)));
        c.CreateFunction("tsql_sqrt", (object v) => Null(v) ? (double?)null : Math.Sqrt(ToDouble(v)));
        c.CreateFunction("tsql_error", (string m) => { throw new SqlError(50000, m); return 0L; });
    }
}
