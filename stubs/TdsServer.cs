// Stand-in for SQL Server: a TDS front end that hands every statement to PostgreSQL through Npgsql.
// It speaks only what SqlClient (Mono's) and NLog send: PRELOGIN, LOGIN7, SQL batches and RPC sp_executesql.
using System.Net;
using System.Net.Sockets;
using System.Text;
using Npgsql;
using NpgsqlTypes;

/// <summary>
/// Each TCP client is served on its own task. Packets are joined until the end-of-message bit, and
/// each message gets one reply, cut into packets of the size the login asked for. The login opens a
/// PostgreSQL connection with the client's user, password and database, and that connection runs
/// every later statement. The SQL text reaches PostgreSQL unchanged, not parsed as T-SQL as SQL
/// Server would.
/// </summary>
class TdsServer
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // Latin1_General, CI_AS
    readonly string pgHost;
    readonly TcpListener listener;

    public TdsServer(int port, string pgHost)
    {
        this.pgHost = pgHost;
        listener = new TcpListener(IPAddress.Loopback, port);
    }

    public async Task Run()
    {
        listener.Start();
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    void Serve(TcpClient client)
    {
        NpgsqlConnection pg = null;
        int packetSize = 4096;
        try
        {
            using var stream = client.GetStream();
            while (ReadMessage(stream) is var (type, body) && body != null)
            {
                var reply = new MemoryStream();
                var w = new BinaryWriter(reply);
                switch (type)
                {
                    case 0x12: // PRELOGIN: version, encryption not supported, instance, thread id, MARS off
                        // This reply is the same whatever the client's PRELOGIN asked, whereas SQL
                        // Server answers according to the client's request.
                        w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                            15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0 });
                        break;
                    case 0x10:
                        pg = Login(body, w, ref packetSize);
                        if (pg == null) { Send(stream, reply.ToArray(), packetSize); return; }
                        break;
                    case 0x01:
                        int start = SkipHeaders(body);
                        Execute(pg, Encoding.Unicode.GetString(body, start, body.Length - start), null, w);
                        break;
                    case 0x03:
                        Rpc(pg, body, w);
                        break;
                    case 0x06: // attention
                        Done(w, 0x20, 0);
                        break;
                }
                Send(stream, reply.ToArray(), packetSize);
            }
        }
        catch (IOException) { }
        finally
        {
            pg?.Dispose();
            client.Dispose();
        }
    }

    static (int, byte[]) ReadMessage(Stream s)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        int type;
        while (true)
        {
            if (!ReadFull(s, header, 8)) return (0, null);
            type = header[0];
            var data = new byte[(header[2] << 8 | header[3]) - 8];
            if (!ReadFull(s, data, data.Length)) return (0, null);
            body.Write(data);
            if ((header[1] & 1) == 1) return (type, body.ToArray());
        }
    }

    static bool ReadFull(Stream s, byte[] buf, int n)
    {
        for (int got = 0, r; got < n; got += r)
            if ((r = s.Read(buf, got, n - got)) == 0) return false;
        return true;
    }

    static void Send(Stream s, byte[] payload, int packetSize)
    {
        int chunk = packetSize - 8, id = 1, off = 0;
        do
        {
            int n = Math.Min(chunk, payload.Length - off);
            bool last = off + n == payload.Length;
            s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
            s.Write(payload, off, n);
            off += n;
        } while (off < payload.Length);
    }

    NpgsqlConnection Login(byte[] b, BinaryWriter w, ref int packetSize)
    {
        string Field(int at) => Encoding.Unicode.GetString(b, BitConverter.ToUInt16(b, at), BitConverter.ToUInt16(b, at + 2) * 2);
        packetSize = BitConverter.ToInt32(b, 8);
        string user = Field(40), database = Field(68);
        var pw = new byte[BitConverter.ToUInt16(b, 46) * 2];
        for (int i = 0; i < pw.Length; i++)
        {
            int x = b[BitConverter.ToUInt16(b, 44) + i] ^ 0xA5;
            pw[i] = (byte)((x << 4 | x >> 4) & 0xFF);
        }
        var cs = new NpgsqlConnectionStringBuilder { Host = pgHost, Database = database, Username = user, Password = Encoding.Unicode.GetString(pw) };
        var pg = new NpgsqlConnection(cs.ConnectionString);
        try
        {
            pg.Open();
        }
        catch (Exception ex)
        {
            pg.Dispose();
            Error(w, 18456, "Login failed for user '" + user + "'. " + ex.Message);
            Done(w, 0x02, 0);
            return null;
        }
        EnvChange(w, 1, BVarChar(database), BVarChar("master"));
        EnvChange(w, 7, [5, .. Collation], [0]);
        EnvChange(w, 4, BVarChar(packetSize.ToString()), BVarChar("4096"));
        var ack = new MemoryStream();
        ack.Write([1, 0x74, 0x00, 0x00, 0x04]);
        ack.Write(BVarChar("Microsoft SQL Server"));
        ack.Write([15, 0, 0x07, 0xD0]);
        w.Write((byte)0xAD);
        w.Write((ushort)ack.Length);
        w.Write(ack.ToArray());
        Done(w, 0, 0);
        return pg;
    }

    static int SkipHeaders(byte[] b) => BitConverter.ToInt32(b, 0);

    // RPC: only sp_executesql (proc id 10): statement, parameter declarations, then the parameters.
    static void Rpc(NpgsqlConnection pg, byte[] b, BinaryWriter w)
    {
        var r = new BinaryReader(new MemoryStream(b));
        r.BaseStream.Position = SkipHeaders(b);
        int nameLen = r.ReadUInt16();
        string proc = nameLen == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLen * 2));
        r.ReadUInt16(); // option flags
        var values = new List<(string, object)>();
        while (r.BaseStream.Position < b.Length)
        {
            string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            r.ReadByte(); // status flags
            values.Add((name, ReadValue(r)));
        }
        if ((proc != "#10" && proc != "sp_executesql") || values.Count == 0)
        {
            Error(w, 2812, "Could not find stored procedure '" + proc + "'.");
            Done(w, 0x02, 0);
            return;
        }
        // The second argument, the parameter declarations, is skipped, so parameters are not typed
        // by it as SQL Server types them. Strings are sent untyped, so PostgreSQL infers their
        // type from the statement.
        var parameters = values.Skip(2).Select(v => v.Item2 is string s
            ? new NpgsqlParameter(v.Item1.TrimStart('@'), NpgsqlDbType.Unknown) { Value = s }
            : new NpgsqlParameter(v.Item1.TrimStart('@'), v.Item2 ?? DBNull.Value)).ToList();
        Execute(pg, (string)values[0].Item2, parameters, w);
    }

    static object ReadValue(BinaryReader r)
    {
        byte type = r.ReadByte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
                r.ReadByte();
                int len = r.ReadByte();
                return len switch { 0 => null, 1 => (int)r.ReadByte(), 2 => (int)r.ReadInt16(), 4 => r.ReadInt32(), _ => r.ReadInt64() };
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
                int max = r.ReadUInt16();
                r.ReadBytes(5);
                var enc = type >= 0xE7 ? Encoding.Unicode : Encoding.Latin1;
                if (max == 0xFFFF)
                {
                    if (r.ReadUInt64() == ulong.MaxValue) return null;
                    var text = new MemoryStream();
                    for (int n; (n = r.ReadInt32()) > 0;) text.Write(r.ReadBytes(n));
                    return enc.GetString(text.ToArray());
                }
                int size = r.ReadUInt16();
                return size == 0xFFFF ? null : enc.GetString(r.ReadBytes(size));
            default:
                // SQL Server accepts every TDS type. Here any other parameter type throws, and
                // since Serve catches only IOException, its finally closes the connection.
                throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not supported by this stand-in");
        }
    }

    // Runs the SQL on PostgreSQL and answers each result set as COLMETADATA, ROWs and DONE.
    static void Execute(NpgsqlConnection pg, string sql, List<NpgsqlParameter> parameters, BinaryWriter w)
    {
        try
        {
            using var cmd = new NpgsqlCommand(sql, pg);
            if (parameters != null) cmd.Parameters.AddRange(parameters.ToArray());
            using var reader = cmd.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0) continue;
                w.Write((byte)0x81);
                w.Write((ushort)reader.FieldCount);
                var ints = new int[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var t = reader.GetFieldType(i);
                    // Only int, short and long columns keep an integer type. Every other column,
                    // such as a date or boolean, goes out as NVARCHAR(max) text, unlike SQL
                    // Server, which sends each column in its own type.
                    ints[i] = t == typeof(int) || t == typeof(short) ? 4 : t == typeof(long) ? 8 : 0;
                    w.Write(0u);
                    w.Write((ushort)1); // nullable
                    if (ints[i] > 0) w.Write(new byte[] { 0x26, (byte)ints[i] });
                    else { w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Collation); }
                    w.Write(BVarChar(reader.GetName(i)));
                }
                long rows = 0;
                while (reader.Read())
                {
                    rows++;
                    w.Write((byte)0xD1);
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        bool isNull = reader.IsDBNull(i);
                        if (ints[i] > 0)
                        {
                            w.Write((byte)(isNull ? 0 : ints[i]));
                            if (!isNull && ints[i] == 4) w.Write(Convert.ToInt32(reader.GetValue(i)));
                            if (!isNull && ints[i] == 8) w.Write(reader.GetInt64(i));
                        }
                        else if (isNull) w.Write(ulong.MaxValue);
                        else
                        {
                            var text = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), System.Globalization.CultureInfo.InvariantCulture));
                            w.Write((ulong)text.Length);
                            if (text.Length > 0) { w.Write(text.Length); w.Write(text); }
                            w.Write(0);
                        }
                    }
                }
                Done(w, 0x11, rows);
            } while (reader.NextResult());
            Done(w, reader.RecordsAffected >= 0 ? 0x10 : 0, Math.Max(reader.RecordsAffected, 0));
        }
        catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException || ex is NotSupportedException)
        {
            // Every caught failure becomes error 50000 with class 16, not the number SQL Server
            // would report.
            Error(w, 50000, ex.Message);
            Done(w, 0x02, 0);
        }
    }

    static byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + newValue.Length + oldValue.Length));
        w.Write(type);
        w.Write(newValue);
        w.Write(oldValue);
    }

    static void Error(BinaryWriter w, int number, string message)
    {
        var m = new MemoryStream();
        var e = new BinaryWriter(m);
        e.Write(number);
        e.Write(new byte[] { 1, 16 }); // state, class
        e.Write((ushort)message.Length);
        e.Write(Encoding.Unicode.GetBytes(message));
        e.Write(BVarChar("localhost"));
        e.Write(BVarChar(""));
        e.Write(1);
        w.Write((byte)0xAA);
        w.Write((ushort)m.Length);
        w.Write(m.ToArray());
    }

    static void Done(BinaryWriter w, int status, long rows)
    {
        w.Write((byte)0xFD);
        w.Write((ushort)status);
        w.Write((ushort)0xC1);
        w.Write(rows);
    }
}
