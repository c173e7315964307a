// Stand-in for Microsoft SQL Server used for development and tests (not a product):
// listens on 127.0.0.1, answers the TDS login handshake and hands each request to the engine.
using System.Net;
using System.Net.Sockets;
using System.Text;
using SqlServerStandIn;

string port = null, data = null, schema = null;
for (int i = 0; i < args.Length; i++)
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length: port = args[++i]; break;
        case "--data" when i + 1 < args.Length: data = args[++i]; break;
        case "--schema" when i + 1 < args.Length: schema = args[++i]; break;
        case "--verbose": Exec.Verbose = true; break;
    }
if (port == null || data == null || schema == null)
{
    Console.Error.WriteLine("usage: SqlServer --port <port> --data <dir> --schema <file.sql> [--verbose]\n" +
        "  A stand-in for Microsoft SQL Server (development and tests): TDS on 127.0.0.1:<port>, one SQLite file per\n" +
        "  database in <dir>, each created on first use by running <file.sql> (T-SQL, GO-separated batches).");
    return 2;
}
if (Environment.GetEnvironmentVariable("SQLSTANDIN_VERBOSE") is "1" or "true") Exec.Verbose = true;
Directory.CreateDirectory(data);
Db.DataDir = Path.GetFullPath(data); Db.SchemaPath = Path.GetFullPath(schema);
var listener = new TcpListener(IPAddress.Loopback, int.Parse(port));
listener.Start();
Db.Log($"SQL Server stand-in listening on 127.0.0.1:{port}, data {Db.DataDir}, schema {Db.SchemaPath}");
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)) { IsBackground = true }.Start();
}

static void Serve(TcpClient client)
{
    var session = new Session();
    try
    {
        client.NoDelay = true;
        using var ns = client.GetStream();
        var tds = new TdsStream(ns);
        while (tds.Read() is { } msg)
        {
            if (msg.Reset) session.Reset();
            var w = new TokenWriter();
            switch (msg.Type)
            {
                case 0x12: tds.Write(0x04, PreLogin()); continue;
                case 0x10: { int size = Login(msg.Data, session, w); tds.Write(0x04, w.Ms.ToArray()); tds.PacketSize = size; continue; }
                case 0x01:
                    {
                        var r = new Reader(msg.Data); r.Pos = (int)r.U32();
                        var text = Encoding.Unicode.GetString(msg.Data, r.Pos, msg.Data.Length - r.Pos);
                        if (Exec.Verbose) Db.Log($"[{session.Spid}] batch: {text}");
                        else Db.Log($"[{session.Spid}] batch: {Exec.Short(text)}");
                        new Exec(session, w).Batch(text);
                        break;
                    }
                case 0x03: new Exec(session, w).Rpc(msg.Data); break;
                case 0x07: new Exec(session, w).Bulk(msg.Data); break;
                case 0x06: w.Done(0xFD, TokenWriter.DoneAttn); break;
                case 0x0E: w.Done(0xFD, 0); break; // transaction manager request: accepted, no effect
                default: continue;
            }
            tds.Write(0x04, w.Ms.ToArray());
        }
    }
    catch (IOException) { }
    catch (Exception e) { Db.Log($"[{session.Spid}] connection error: {e}"); }
    finally { client.Dispose(); }
}


static byte[] PreLogin()
{
    // options: VERSION(6), ENCRYPTION(1)=NOT_SUP, INSTOPT(1), THREADID(4), MARS(1)
    var opts = new (byte Token, byte[] Data)[] {
        (0, new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }), (1, new byte[] { 2 }), (2, new byte[] { 0 }), (3, new byte[4]), (4, new byte[] { 0 }) };
    var ms = new MemoryStream(); int off = opts.Length * 5 + 1;
    foreach (var (t, d) in opts) { ms.WriteByte(t); ms.WriteByte((byte)(off >> 8)); ms.WriteByte((byte)off); ms.WriteByte((byte)(d.Length >> 8)); ms.WriteByte((byte)d.Length); off += d.Length; }
    ms.WriteByte(0xFF);
    foreach (var (_, d) in opts) ms.Write(d);
    return ms.ToArray();
}

// Only the packet size, database and application name are read from LOGIN7. User name and password
// are never checked, so any login succeeds once the database opens, unlike SQL Server, which
// rejects wrong credentials.
static int Login(byte[] d, Session s, TokenWriter w)
{
    var r = new Reader(d);
    r.Pos = 8; int packet = (int)r.U32();
    string Field(int at) { r.Pos = at; int off = r.U16(), len = r.U16(); return Encoding.Unicode.GetString(d, off, len * 2); }
    var dbName = Field(68); if (dbName.Length == 0) dbName = "master";
    var app = Field(48);
    try { s.Db = Db.Get(dbName); }
    catch (Exception e)
    {
        w.Error(new SqlError(4060, $"Cannot open database \"{dbName}\" requested by the login. The login failed. ({e.Message})", 11));
        w.Done(0xFD, TokenWriter.DoneError); return 4096;
    }
    Db.Log($"[{s.Spid}] login: database {dbName}, app {app}");
    w.EnvChange(1, dbName, "master");
    w.U8(0xE3); w.U16(8); w.U8(7); w.U8(5); w.Raw(TokenWriter.Collation); w.U8(0); // collation
    w.EnvChange(2, "us_english", "");
    w.Info(5701, $"Changed database context to '{dbName}'.");
    var prog = "Microsoft SQL Server";
    w.U8(0xAD); w.U16(1 + 4 + 1 + prog.Length * 2 + 4); w.U8(1);
    w.Raw(new byte[] { 0x74, 0x00, 0x00, 0x04 }); w.BVarChar(prog); w.Raw(new byte[] { 15, 0, 0x07, 0xD0 });
    if (packet < 512 || packet > 32767) packet = 4096;
    w.EnvChange(4, packet.ToString(), "4096");
    w.Done(0xFD, 0);
    return packet;
}
