// Stand-in for Microsoft SQL Server used for development and tests (not a product):
// the TDS 7.4 wire protocol as the SqlClient of Mono/.NET uses it - packets, tokens, and the
// encoding of typed values in both directions.
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

/// <summary>Reads and writes TDS messages (sequences of packets) on one client connection.</summary>
public sealed class TdsStream(Stream s)
{
    public int PacketSize = 4096;
    readonly byte[] hdr = new byte[8];

    /// <summary>Reads one whole message; returns null at end of stream. Reset is the RESETCONNECTION status bit.</summary>
    public (byte Type, bool Reset, byte[] Data)? Read()
    {
        var data = new MemoryStream(); byte type = 0; bool reset = false, first = true;
        while (true)
        {
            if (!Fill(hdr, 8)) return null;
            if (first) { type = hdr[0]; reset = (hdr[1] & 0x08) != 0; first = false; }
            int len = BinaryPrimitives.ReadUInt16BigEndian(hdr.AsSpan(2));
            var body = new byte[len - 8];
            if (!Fill(body, body.Length)) return null;
            data.Write(body);
            if ((hdr[1] & 0x01) != 0) return (type, reset, data.ToArray());
        }
    }
    bool Fill(byte[] b, int n)
    {
        int o = 0;
        while (o < n) { int r = s.Read(b, o, n - o); if (r <= 0) return false; o += r; }
        return true;
    }
    public void Write(byte type, byte[] payload)
    {
        int max = PacketSize - 8, off = 0; byte id = 1;
        do
        {
            int n = Math.Min(max, payload.Length - off);
            var p = new byte[n + 8];
            p[0] = type; p[1] = (byte)(off + n >= payload.Length ? 1 : 0);
            BinaryPrimitives.WriteUInt16BigEndian(p.AsSpan(2), (ushort)(n + 8));
            // Header bytes 4 and 5 stay zero, unlike SQL Server, which puts the session id (SPID)
            // there.
            p[6] = id++;
            Buffer.BlockCopy(payload, off, p, 8, n);
            s.Write(p);
            off += n;
        } while (off < payload.Length);
        s.Flush();
    }
}

/// <summary>Cursor over a received message.</summary>
public sealed class Reader(byte[] b, int pos = 0)
{
    public int Pos = pos;
    public bool End => Pos >= b.Length;
    public byte U8() => b[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(Pos)); Pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(b.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var r = b.AsSpan(Pos, n).ToArray(); Pos += n; return r; }
    public string Ucs2(int chars) { var r = Encoding.Unicode.GetString(b, Pos, chars * 2); Pos += chars * 2; return r; }
    public string BVarChar() => Ucs2(U8());
}

/// <summary>TYPE_INFO of a received value (RPC parameter or bulk-load column).</summary>
public sealed class TypeInfo
{
    public byte Tds; public int MaxLen; public byte Prec, Scale; public ST St = ST.Unknown;
    public bool Plp => MaxLen == 0xFFFF && Tds is 0xE7 or 0xA7 or 0xA5 or 0xEF or 0xAF or 0xAD;
}

/// <summary>Builds a response: tokens appended into one buffer.</summary>
public sealed class TokenWriter
{
    public readonly MemoryStream Ms = new();
    public void U8(int v) => Ms.WriteByte((byte)v);
    public void U16(int v) { Span<byte> t = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(t, (ushort)v); Ms.Write(t); }
    public void U32(uint v) { Span<byte> t = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(t, v); Ms.Write(t); }
    public void I32(int v) => U32((uint)v);
    public void U64(ulong v) { Span<byte> t = stackalloc byte[8]; BinaryPrimitives.WriteUInt64LittleEndian(t, v); Ms.Write(t); }
    public void Raw(byte[] b) => Ms.Write(b);
    public void Ucs2(string s) => Ms.Write(Encoding.Unicode.GetBytes(s));
    public void BVarChar(string s) { U8(s.Length); Ucs2(s); }
    public void UsVarChar(string s) { U16(s.Length); Ucs2(s); }
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

    public void Done(byte token, int status, long count = 0, int curCmd = 0xC1)
    { U8(token); U16(status); U16(curCmd); U64((ulong)count); }
    public const int DoneMore = 1, DoneError = 2, DoneCount = 0x10, DoneAttn = 0x20;

    public void EnvChange(byte type, string nv, string ov)
    {
        U8(0xE3); U16(1 + 1 + nv.Length * 2 + 1 + ov.Length * 2); U8(type); BVarChar(nv); BVarChar(ov);
    }
    public void Error(SqlError e, string server = "SQLSTANDIN", string proc = "", int line = 1) => Message(0xAA, e.Number, e.Class, e.Message, server, proc, line);
    public void Info(int number, string msg) => Message(0xAB, number, 0, msg, "SQLSTANDIN", "", 1);
    void Message(byte tok, int number, int cls, string msg, string server, string proc, int line)
    {
        U8(tok); U16(4 + 1 + 1 + 2 + msg.Length * 2 + 1 + server.Length * 2 + 1 + proc.Length * 2 + 4);
        I32(number); U8(1); U8(cls); UsVarChar(msg); BVarChar(server); BVarChar(proc); I32(line);
    }

    // ---- result sets ----
    public void ColMetadata(IList<(string Name, ST T, bool Identity)> cols)
    {
        U8(0x81); U16(cols.Count);
        foreach (var (name, t, ident) in cols)
        {
            // Every column is flagged nullable whatever its definition, unlike SQL Server, which
            // clears that bit for NOT NULL columns.
            U32(0); U16(0x01 | 0x04 | (ident ? 0x10 : 0)); // nullable, read/write, identity
            TypeInfoOut(t);
            BVarChar(name ?? "");
        }
    }
    /// <summary>The wire type used for a SQL type: nullable forms; strings go as NVARCHAR, binaries as VARBINARY.</summary>
    public void TypeInfoOut(ST t)
    {
        switch (t.K)
        {
            case K.Bit: U8(0x68); U8(1); break;
            case K.TinyInt: U8(0x26); U8(1); break;
            case K.SmallInt: U8(0x26); U8(2); break;
            case K.Int: U8(0x26); U8(4); break;
            case K.BigInt: U8(0x26); U8(8); break;
            case K.Real: U8(0x6D); U8(4); break;
            case K.Float: U8(0x6D); U8(8); break;
            case K.Money: U8(0x6E); U8(8); break;
            // SQL Server itself picks 5, 9, 13 or 17 bytes from the precision.
            case K.Decimal: U8(0x6A); U8(17); U8(t.P); U8(t.S); break; // SqlBulkCopy sends 17-byte values whatever the precision
            case K.DateTime: U8(0x6F); U8(8); break;
            case K.Date: U8(0x28); break;
            case K.Guid: U8(0x24); U8(16); break;
            case K.VarBinary: case K.Binary: case K.Image:
                U8(0xA5); U16(t.IsMax || t.Len > 8000 || t.Len == 0 ? 0xFFFF : t.Len); break;
            default: // all strings, and unknown
                U8(0xE7); U16(t.IsMax || t.Len > 4000 || t.Len <= 0 ? 0xFFFF : t.Len * 2); Raw(Collation); break;
        }
    }
    static bool PlpOut(ST t) => t.IsMax || t.Len <= 0 || (t.IsBinary ? t.Len > 8000 : t.Len > 4000);

    /// <summary>Writes a CLR value (already converted by ST.ToClr) in the wire form chosen by TypeInfoOut.</summary>
    public void Value(ST t, object v)
    {
        bool isNull = v == null;
        switch (t.K)
        {
            case K.Bit: if (isNull) U8(0); else { U8(1); U8((bool)v ? 1 : 0); } break;
            case K.TinyInt: if (isNull) U8(0); else { U8(1); U8((byte)v); } break;
            case K.SmallInt: if (isNull) U8(0); else { U8(2); U16((ushort)(short)v); } break;
            case K.Int: if (isNull) U8(0); else { U8(4); I32((int)v); } break;
            case K.BigInt: if (isNull) U8(0); else { U8(8); U64((ulong)(long)v); } break;
            case K.Real: if (isNull) U8(0); else { U8(4); U32(BitConverter.SingleToUInt32Bits((float)v)); } break;
            case K.Float: if (isNull) U8(0); else { U8(8); U64(BitConverter.DoubleToUInt64Bits((double)v)); } break;
            case K.Money: if (isNull) U8(0); else { U8(8); long m = (long)Math.Round((decimal)v * 10000m); I32((int)(m >> 32)); U32((uint)m); } break;
            case K.Decimal:
                if (isNull) { U8(0); break; }
                {
                    var d = Math.Round((decimal)v, t.S);
                    var scaled = System.Numerics.BigInteger.Parse(Math.Abs(d).ToString("F" + t.S, System.Globalization.CultureInfo.InvariantCulture).Replace(".", ""));
                    int len = 17; U8(len); U8(d < 0 ? 0 : 1);
                    var mb = scaled.ToByteArray(); var outb = new byte[len - 1];
                    Array.Copy(mb, outb, Math.Min(mb.Length, outb.Length)); Raw(outb);
                }
                break;
            case K.DateTime:
                if (isNull) { U8(0); break; }
                {
                    var d = (DateTime)v; var days = (d.Date - new DateTime(1900, 1, 1)).Days;
                    var ticks = (uint)Math.Round((d - d.Date).Ticks * 300.0 / TimeSpan.TicksPerSecond);
                    if (ticks >= 300u * 86400) { days++; ticks = 0; }
                    U8(8); I32(days); U32(ticks);
                }
                break;
            case K.Date: if (isNull) U8(0); else { U8(3); Days3((DateTime)v); } break;
            case K.Guid: if (isNull) U8(0); else { U8(16); Raw(((Guid)v).ToByteArray()); } break;
            default:
                {
                    byte[] data = isNull ? null : t.IsBinary ? (byte[])v : Encoding.Unicode.GetBytes((string)v);
                    if (PlpOut(t))
                    {
                        if (data == null) { U64(ulong.MaxValue); break; }
                        U64((ulong)data.Length);
                        if (data.Length > 0) { U32((uint)data.Length); Raw(data); }
                        U32(0);
                    }
                    else if (data == null) U16(0xFFFF);
                    else
                    {
                        int max = t.IsBinary ? t.Len : t.Len * 2;
                        if (data.Length > max) Array.Resize(ref data, max);
                        U16(data.Length); Raw(data);
                    }
                }
                break;
        }
    }
    void Days3(DateTime d) { int days = (d.Date - DateTime.MinValue).Days; U8(days); U8(days >> 8); U8(days >> 16); }

    // ---- reading typed values (RPC parameters, bulk rows) ----
    public static TypeInfo ReadTypeInfo(Reader r)
    {
        var ti = new TypeInfo { Tds = r.U8() };
        switch (ti.Tds)
        {
            case 0x26: ti.MaxLen = r.U8(); ti.St = ti.MaxLen switch { 1 => new ST(K.TinyInt), 2 => ST.SmallInt, 4 => ST.Int, _ => ST.BigInt }; break;
            case 0x68: ti.MaxLen = r.U8(); ti.St = ST.Bit; break;
            case 0x6D: ti.MaxLen = r.U8(); ti.St = ti.MaxLen == 4 ? new ST(K.Real) : ST.Float; break;
            case 0x6E: ti.MaxLen = r.U8(); ti.St = new ST(K.Money, 0, 19, 4); break;
            case 0x6F: ti.MaxLen = r.U8(); ti.St = ST.DateTime; break;
            case 0x24: ti.MaxLen = r.U8(); ti.St = ST.Guid; break;
            case 0x6A: case 0x6C:
                ti.MaxLen = r.U8(); ti.Prec = r.U8(); ti.Scale = r.U8(); ti.St = new ST(K.Decimal, 0, ti.Prec, ti.Scale); break;
            case 0x28: ti.St = new ST(K.Date); break;
            case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                ti.MaxLen = r.U16(); r.Bytes(5);
                bool uni = ti.Tds is 0xE7 or 0xEF;
                ti.St = new ST(uni ? K.NVarChar : K.VarChar, ti.MaxLen == 0xFFFF ? -1 : uni ? ti.MaxLen / 2 : ti.MaxLen); break;
            case 0xA5: case 0xAD: ti.MaxLen = r.U16(); ti.St = new ST(K.VarBinary, ti.MaxLen == 0xFFFF ? -1 : ti.MaxLen); break;
            case 0x23: case 0x63: ti.MaxLen = (int)r.U32(); r.Bytes(5); ti.St = new ST(ti.Tds == 0x63 ? K.NText : K.Text, -1); break;
            case 0x22: ti.MaxLen = (int)r.U32(); ti.St = new ST(K.Image, -1); break;
            default: throw new SqlError(8009, $"The incoming tabular data stream (TDS) protocol stream is incorrect: type 0x{ti.Tds:X2} is not supported by the stand-in.");
        }
        return ti;
    }

    static readonly Encoding Latin1 = Encoding.Latin1;
    public static object ReadValue(Reader r, TypeInfo ti, bool rpc = false)
    {
        switch (ti.Tds)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F:
                { int n = r.U8(); return n == 0 ? null : Fixed(r, ti.Tds, n); }
            case 0x24: { int n = r.U8(); return n == 0 ? null : new Guid(r.Bytes(16)); }
            case 0x6A: case 0x6C:
                {
                    int n = r.U8(); if (n == 0) return null;
                    int sign = r.U8(); var mag = new System.Numerics.BigInteger(r.Bytes(n - 1).Concat(new byte[] { 0 }).ToArray());
                    var d = (decimal)mag / (decimal)Math.Pow(10, ti.Scale);
                    return sign == 1 ? d : -d;
                }
            case 0x28: { int n = r.U8(); return n == 0 ? null : Days3(r); }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    byte[] data;
                    if (ti.Plp)
                    {
                        ulong total = r.U64(); if (total == ulong.MaxValue) return null;
                        var ms = new MemoryStream();
                        while (true) { uint c = r.U32(); if (c == 0) break; ms.Write(r.Bytes((int)c)); }
                        data = ms.ToArray();
                    }
                    else { int n = r.U16(); if (n == 0xFFFF) return null; data = r.Bytes(n); }
                    // VARCHAR bytes are decoded as ISO-8859-1 whatever collation the client sent.
                    // SQL Server uses the collation's code page (1252 for the default), so the two
                    // differ for bytes 0x80 to 0x9F.
                    return ti.Tds switch { 0xE7 or 0xEF => Encoding.Unicode.GetString(data), 0xA7 or 0xAF => Latin1.GetString(data), _ => data };
                }
            case 0x23: case 0x63: case 0x22:
                {
                    int n;
                    if (rpc) { n = (int)r.U32(); if (n == -1) return null; } // RPC parameters carry no text pointer
                    else { int pl = r.U8(); if (pl == 0) return null; r.Bytes(pl); r.Bytes(8); n = (int)r.U32(); }
                    var data = r.Bytes(n);
                    return ti.Tds == 0x63 ? Encoding.Unicode.GetString(data) : ti.Tds == 0x23 ? Latin1.GetString(data) : data;
                }
        }
        throw new SqlError(8009, "unsupported type");
    }
    static DateTime Days3(Reader r) { int d = r.U8() | r.U8() << 8 | r.U8() << 16; return DateTime.MinValue.AddDays(d); }
    static object Fixed(Reader r, byte tds, int n)
    {
        switch (tds)
        {
            case 0x26: case 0x68:
                long v = n switch { 1 => r.U8(), 2 => (short)r.U16(), 4 => (int)r.U32(), _ => (long)r.U64() };
                return tds is 0x68 ? v != 0 : v;
            case 0x6D: return n == 4 ? BitConverter.UInt32BitsToSingle(r.U32()) : BitConverter.UInt64BitsToDouble(r.U64());
            case 0x6E:
                if (n == 4) return (int)r.U32() / 10000m;
                { long hi = (int)r.U32(); long lo = r.U32(); return ((hi << 32) | lo) / 10000m; }
            default: // datetime
                { int days = (int)r.U32(); uint t = r.U32(); return new DateTime(1900, 1, 1).AddDays(days).AddTicks((long)Math.Round(t * (double)TimeSpan.TicksPerSecond / 300)); }
        }
    }
}
