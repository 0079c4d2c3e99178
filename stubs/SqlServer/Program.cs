// Stand-in for SQL Server, written for this project (SQL Server cannot be had on these machines).
// It listens on 127.0.0.1 for the TDS 7.4 that Mono's SqlClient speaks (no TLS: encryption "not supported")
// and hands each statement to SQLite through Microsoft.Data.Sqlite. Only what the site's SQL needs is translated:
// "select top N" becomes "limit N". Usage: SqlServer <port> <database file> [sql files run when the file is new]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class Program
{
    static SqliteConnection db;
    static readonly object dbLock = new object();

    static void Main(string[] args)
    {
        int port = int.Parse(args[0]);
        bool isNew = !File.Exists(args[1]);
        db = new SqliteConnection("Data Source=" + args[1]);
        db.Open();
        if (isNew)
        {
            try
            {
                foreach (string file in args.Skip(2))
                {
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = File.ReadAllText(file);
                    cmd.ExecuteNonQuery();
                }
            }
            catch
            {
                db.Close();
                SqliteConnection.ClearAllPools();
                File.Delete(args[1]);
                throw;
            }
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + port + ", data in " + args[1]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            new Thread(() => Serve(client)) { IsBackground = true }.Start();
        }
    }

    static void Serve(TcpClient client)
    {
        using NetworkStream stream = client.GetStream();
        try
        {
            while (true)
            {
                var (type, msg) = ReadMessage(stream);
                if (msg == null) return;
                var o = new Tds();
                switch (type)
                {
                    case 0x12: o.PreLogin(); break;
                    // Any login is accepted without checking the user or password, and the session
                    // is always put in database brinefen whatever the login asked for, where SQL
                    // Server checks both.
                    case 0x10: o.LoginAck(); break;
                    case 0x01: Run(o, Encoding.Unicode.GetString(msg, SkipHeaders(msg), msg.Length - SkipHeaders(msg)), new List<(string, object)>(), false); break;
                    case 0x03: Rpc(o, msg); break;
                    case 0x06: o.Done(0xFD, 0x20, 0, 0); break;
                    // Any other packet type, such as a transaction manager request, closes the
                    // connection without a reply, where SQL Server answers it.
                    default: return;
                }
                Send(stream, o.ToArray());
            }
        }
        catch (IOException) { }
        finally { client.Close(); }
    }

    static (byte, byte[]) ReadMessage(Stream s)
    {
        var body = new MemoryStream();
        byte type = 0;
        while (true)
        {
            byte[] header = ReadExactly(s, 8);
            if (header == null) return (0, null);
            type = header[0];
            int length = (header[2] << 8) | header[3];
            body.Write(ReadExactly(s, length - 8));
            if ((header[1] & 0x01) != 0) return (type, body.ToArray());
        }
    }

    static byte[] ReadExactly(Stream s, int n)
    {
        var buf = new byte[n];
        int got = 0;
        while (got < n)
        {
            int r = s.Read(buf, got, n - got);
            if (r == 0) return null;
            got += r;
        }
        return buf;
    }

    static void Send(Stream s, byte[] data)
    {
        const int payload = 4096 - 8;
        int offset = 0;
        byte packetId = 1;
        do
        {
            int n = Math.Min(payload, data.Length - offset);
            bool last = offset + n >= data.Length;
            s.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, packetId++, 0 });
            s.Write(data, offset, n);
            offset += n;
        } while (offset < data.Length);
        s.Flush();
    }

    static int SkipHeaders(byte[] m) => BitConverter.ToInt32(m, 0);

    // RPC: only sp_executesql is sent (@stmt, @params, then the parameters by name).
    static void Rpc(Tds o, byte[] m)
    {
        int p = SkipHeaders(m);
        int nameLength = BitConverter.ToUInt16(m, p);
        p += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
        var values = new List<(string, object)>();
        while (p < m.Length)
        {
            int n = m[p++];
            string name = Encoding.Unicode.GetString(m, p, n * 2);
            p += n * 2 + 1;
            values.Add((name, ReadValue(m, ref p)));
        }
        // The procedure name or id is skipped unread and the first parameter runs as the SQL text,
        // so every RPC behaves as sp_executesql; the second parameter, the declarations, is
        // dropped.
        Run(o, (string)values[0].Item2, values.Skip(2).ToList(), true);
    }

    static object ReadValue(byte[] m, ref int p)
    {
        byte type = m[p++];
        switch (type)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
                {
                    p++;
                    int len = m[p++];
                    int at = p;
                    p += len;
                    if (len == 0) return DBNull.Value;
                    if (type == 0x68) return m[at] != 0 ? 1L : 0L;
                    if (type == 0x6D) return len == 4 ? BitConverter.ToSingle(m, at) : BitConverter.ToDouble(m, at);
                    // Datetime parameters reach SQLite as invariant text, so dates are compared as
                    // strings.
                    if (type == 0x6F)
                        return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(m, at))
                            .AddMilliseconds(BitConverter.ToUInt32(m, at + 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
                    return len == 1 ? m[at] : len == 2 ? BitConverter.ToInt16(m, at) : len == 4 ? BitConverter.ToInt32(m, at) : BitConverter.ToInt64(m, at);
                }
            case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                {
                    bool plp = BitConverter.ToUInt16(m, p) == 0xFFFF;
                    p += 2;
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text) p += 5;
                    byte[] bytes = plp ? ReadPlp(m, ref p) : ReadShortLength(m, ref p);
                    return Decode(bytes, type, text);
                }
            case 0x63: case 0x23: case 0x22:
                {
                    p += 4 + (type == 0x22 ? 0 : 5);
                    uint len = BitConverter.ToUInt32(m, p);
                    p += 4;
                    if (len == 0xFFFFFFFF) return DBNull.Value;
                    byte[] bytes = m.AsSpan(p, (int)len).ToArray();
                    p += (int)len;
                    return Decode(bytes, type, type != 0x22);
                }
            default:
                throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
        }
    }

    static object Decode(byte[] bytes, byte type, bool text)
    {
        if (bytes == null) return DBNull.Value;
        if (!text) return bytes;
        return (type == 0xE7 || type == 0xEF || type == 0x63) ? Encoding.Unicode.GetString(bytes) : Encoding.Latin1.GetString(bytes);
    }

    static byte[] ReadShortLength(byte[] m, ref int p)
    {
        int len = BitConverter.ToUInt16(m, p);
        p += 2;
        if (len == 0xFFFF) return null;
        byte[] bytes = m.AsSpan(p, len).ToArray();
        p += len;
        return bytes;
    }

    static byte[] ReadPlp(byte[] m, ref int p)
    {
        ulong total = BitConverter.ToUInt64(m, p);
        p += 8;
        if (total == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        while (true)
        {
            int chunk = BitConverter.ToInt32(m, p);
            p += 4;
            if (chunk == 0) return ms.ToArray();
            ms.Write(m, p, chunk);
            p += chunk;
        }
    }

    static void Run(Tds o, string sql, List<(string, object)> parameters, bool rpc)
    {
        byte doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        // All clients share one SQLite connection under this lock, so batches from different
        // connections run one after another rather than side by side as in SQL Server.
        lock (dbLock)
        {
            foreach (string statement in Split(sql))
            {
                try
                {
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = TranslateTop(statement);
                    foreach (var (name, value) in parameters)
                        cmd.Parameters.AddWithValue(name, value);
                    using var reader = cmd.ExecuteReader();
                    if (reader.FieldCount > 0)
                        o.Done(doneToken, 0x11, 0xC1, o.Results(reader));
                    else
                        o.Done(doneToken, 0x11, CommandCode(statement), reader.RecordsAffected);
                }
                catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException || ex is FormatException)
                {
                    o.Error(ex.Message);
                    o.Done(doneToken, 0x03, 0, 0);
                    // The first failing statement ends the batch, while SQL Server goes on after
                    // most statement-level errors.
                    break;
                }
            }
        }
        if (rpc)
        {
            o.ReturnStatus();
            o.Done(0xFE, 0, 0, 0);
        }
        else
        {
            o.Done(0xFD, 0, 0, 0);
        }
    }

    static ushort CommandCode(string statement)
    {
        string word = statement.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToLowerInvariant();
        return word == "insert" ? (ushort)0xC3 : word == "delete" ? (ushort)0xC4 : word == "update" ? (ushort)0xC5 : (ushort)0;
    }

    // Splits a batch at the semicolons outside quotes and brackets.
    static List<string> Split(string sql)
    {
        var parts = new List<string>();
        char quote = '\0';
        int start = 0;
        for (int i = 0; i < sql.Length; i++)
        {
            char c = sql[i];
            if (quote != '\0') { if (c == quote) quote = '\0'; }
            else if (c == '\'' || c == '"') quote = c;
            else if (c == '[') quote = ']';
            else if (c == ';') { parts.Add(sql.Substring(start, i - start)); start = i + 1; }
        }
        parts.Add(sql.Substring(start));
        return parts.Where(s => s.Trim().Length > 0).ToList();
    }

    // "select top N ..." (also inside parentheses) becomes "select ... limit N" at the end of that select.
    static string TranslateTop(string sql)
    {
        var top = new Regex(@"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
        Match match;
        while ((match = top.Match(sql)).Success)
        {
            sql = sql.Remove(match.Index, match.Length).Insert(match.Index, "select ");
            int depth = 0, end = match.Index + 7;
            char quote = '\0';
            for (; end < sql.Length; end++)
            {
                char c = sql[end];
                if (quote != '\0') { if (c == quote) quote = '\0'; }
                else if (c == '\'' || c == '"') quote = c;
                else if (c == '[') quote = ']';
                else if (c == '(') depth++;
                else if (c == ')') { if (depth == 0) break; depth--; }
            }
            sql = sql.Insert(end, " limit " + match.Groups[1].Value + " ");
        }
        return sql;
    }
}

// Writes the TDS tokens of one answer.
class Tds
{
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly MemoryStream ms = new MemoryStream();
    readonly BinaryWriter w;

    public Tds() { w = new BinaryWriter(ms); }

    public byte[] ToArray() => ms.ToArray();

    void BVarChar(string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    public void PreLogin()
    {
        // VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS, terminator; then their data.
        w.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF });
        w.Write(new byte[] { 11, 0, 0, 0, 0, 0, 2, 0, 0 });
    }

    public void LoginAck()
    {
        const string name = "BrineFen SQL stand-in";
        w.Write((byte)0xAD);
        w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
        w.Write((byte)1);
        w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
        BVarChar(name);
        w.Write(new byte[] { 11, 0, 0, 0 });
        EnvChange(1, "brinefen", "master");
        EnvChange(2, "us_english", "");
        EnvChange(4, "4096", "4096");
        w.Write((byte)0xE3);
        w.Write((ushort)8);
        w.Write((byte)7);
        w.Write((byte)5);
        w.Write(Collation);
        w.Write((byte)0);
        Done(0xFD, 0, 0, 0);
    }

    void EnvChange(byte type, string newValue, string oldValue)
    {
        w.Write((byte)0xE3);
        w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
        w.Write(type);
        BVarChar(newValue);
        BVarChar(oldValue);
    }

    public void Done(byte token, ushort status, ushort command, long count)
    {
        w.Write(token);
        w.Write(status);
        w.Write(command);
        w.Write(count);
    }

    public void ReturnStatus() { w.Write((byte)0x79); w.Write(0); }

    public void Error(string message)
    {
        const string server = "brinefen";
        w.Write((byte)0xAA);
        w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
        // Every error goes out as number 50000, state 1, class 16 with SQLite's message, instead
        // of SQL Server's own error number and text.
        w.Write(50000);
        w.Write((byte)1);
        w.Write((byte)16);
        w.Write((ushort)message.Length);
        w.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(server);
        BVarChar("");
        w.Write(0);
    }

    // One result set: column types from the declared types (bit, integers, reals, binary; all else nvarchar(max)).
    public int Results(SqliteDataReader reader)
    {
        int n = reader.FieldCount;
        var types = new char[n];
        for (int i = 0; i < n; i++)
        {
            string decl = (reader.GetDataTypeName(i) ?? "").ToUpperInvariant();
            // Columns declared as dates or decimals fall through to nvarchar(max), so the client
            // reads them as strings where SQL Server sends date or numeric types.
            types[i] = decl == "BIT" ? 'b' : decl.Contains("BIGINT") ? 'l' : decl.Contains("INT") ? 'i'
                : decl.Contains("REAL") || decl.Contains("FLOA") || decl.Contains("DOUB") ? 'f'
                : decl.Contains("BINARY") || decl == "IMAGE" ? 'x' : 's';
        }
        w.Write((byte)0x81);
        w.Write((ushort)n);
        for (int i = 0; i < n; i++)
        {
            w.Write(0);
            w.Write((ushort)0x0009);
            switch (types[i])
            {
                case 'b': w.Write(new byte[] { 0x68, 1 }); break;
                case 'l': w.Write(new byte[] { 0x26, 8 }); break;
                case 'i': w.Write(new byte[] { 0x26, 4 }); break;
                case 'f': w.Write(new byte[] { 0x6D, 8 }); break;
                case 'x': w.Write((byte)0xA5); w.Write((ushort)0xFFFF); break;
                default: w.Write((byte)0xE7); w.Write((ushort)0xFFFF); w.Write(Collation); break;
            }
            BVarChar(reader.GetName(i));
        }
        int rows = 0;
        while (reader.Read())
        {
            rows++;
            w.Write((byte)0xD1);
            for (int i = 0; i < n; i++)
                WriteValue(types[i], reader.GetValue(i));
        }
        return rows;
    }

    void WriteValue(char type, object v)
    {
        bool isNull = v == null || v is DBNull;
        switch (type)
        {
            case 'b':
                if (isNull) { w.Write((byte)0); break; }
                string s = Convert.ToString(v, CultureInfo.InvariantCulture).Trim().ToLowerInvariant();
                w.Write((byte)1);
                w.Write((byte)(s == "1" || s == "true" ? 1 : 0));
                break;
            case 'l':
            case 'i':
            case 'f':
                if (isNull || !double.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                {
                    w.Write((byte)0);
                    break;
                }
                if (type == 'f') { w.Write((byte)8); w.Write(d); }
                else if (type == 'l') { w.Write((byte)8); w.Write((long)d); }
                else { w.Write((byte)4); w.Write((int)d); }
                break;
            default:
                if (isNull) { w.Write(ulong.MaxValue); break; }
                byte[] bytes = v as byte[] ?? (type == 'x' ? Encoding.UTF8 : Encoding.Unicode).GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write((ulong)bytes.Length);
                if (bytes.Length > 0) { w.Write(bytes.Length); w.Write(bytes); }
                w.Write(0);
                break;
        }
    }
}
