// Stand-in for SQL Server, for running and testing RennoLio where no SQL Server can be had.
// It listens on 127.0.0.1 at the given port and speaks the part of TDS 7.4 that
// System.Data.SqlClient uses: PRELOGIN (encryption not supported), LOGIN7, SQL batches,
// transaction-manager requests and the reset flag of pooled connections. Each database name is
// its own SQLite database, loaded at start from the schema plus <name>.sql of the data folder;
// every batch is handed to SQLite (Microsoft.Data.Sqlite) once the T-SQL forms that SQLite lacks
// are rewritten, and what SQLite computed is sent back.
// Usage: SqlServerStandIn <port> <schema.sql> <data folder>
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

int port = int.Parse(args[0]);
string schema = File.ReadAllText(args[1]);
string folder = Directory.CreateTempSubdirectory("sqlserver-standin").FullName;
var databases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
foreach (string file in Directory.GetFiles(args[2], "*.sql"))
{
    string name = Path.GetFileNameWithoutExtension(file);
    string connection = new SqliteConnectionStringBuilder { DataSource = Path.Combine(folder, name + ".db") }.ToString();
    using var db = new SqliteConnection(connection);
    db.Open();
    using var load = db.CreateCommand();
    load.CommandText = "PRAGMA journal_mode=WAL;" + Tsql.ToSqlite(schema + "\n" + File.ReadAllText(file));
    load.ExecuteNonQuery();
    databases[name] = connection;
}
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{port}: {string.Join(", ", databases.Keys)}");
while (true)
{
    TcpClient client = listener.AcceptTcpClient();
    new Thread(() => new Session(client, databases).Run()) { IsBackground = true }.Start();
}

/// <summary>The T-SQL forms the service sends that SQLite lacks.</summary>
static class Tsql
{
    /// <summary>
    /// The rewrite works on the text alone and covers only CONVERT to VARCHAR or NVARCHAR with
    /// styles 108, 111 and 112, GETDATE() and a '+' beside a string literal; any other T-SQL goes
    /// to SQLite unchanged and either fails or acts as SQLite does, where SQL Server would run it.
    /// </summary>
    static readonly Regex ConvertStyle = new(@"CONVERT\s*\(\s*N?VARCHAR\s*(?:\(\s*\d+\s*\))?\s*,\s*((?:[^,()]|\([^()]*\))+?)\s*,\s*(108|111|112)\s*\)", RegexOptions.IgnoreCase);
    static readonly Regex GetDate = new(@"GETDATE\s*\(\s*\)", RegexOptions.IgnoreCase);
    static readonly Dictionary<string, string> Styles = new() { ["108"] = "%H:%M:%S", ["111"] = "%Y/%m/%d", ["112"] = "%Y%m%d" };

    public static string ToSqlite(string sql)
    {
        sql = ConvertStyle.Replace(sql, m => $"strftime('{Styles[m.Groups[2].Value]}', {m.Groups[1].Value})");
        sql = GetDate.Replace(sql, "datetime('now','localtime')");
        // A '+' beside a string literal joins strings in T-SQL; SQLite joins them with '||'.
        var text = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < sql.Length; i++)
        {
            if (sql[i] == '\'')
                quoted = !quoted;
            // A '+' beside a literal is joined as text even when the other side is a number, so
            // '1' + 2 gives '12' here, while SQL Server converts the string and adds to give 3.
            bool joins = sql[i] == '+' && !quoted && (Beside(sql, i, -1) == '\'' || Beside(sql, i, 1) == '\'');
            text.Append(joins ? "||" : sql[i].ToString());
        }
        return text.ToString();
    }

    static char Beside(string sql, int i, int step)
    {
        for (i += step; i >= 0 && i < sql.Length; i += step)
            if (!char.IsWhiteSpace(sql[i]))
                return sql[i];
        return '\0';
    }
}

/// <summary>One client connection: reads TDS messages and answers each in packets.</summary>
class Session(TcpClient client, Dictionary<string, string> databases)
{
    const int PacketSize = 4096;
    static long transactions;
    readonly NetworkStream stream = client.GetStream();
    SqliteConnection db;
    long transaction;

    public void Run()
    {
        try
        {
            while (true)
            {
                byte[] data = Read(out int type, out int status);
                var reply = new BinaryWriter(new MemoryStream());
                if ((status & 0x18) != 0)
                {
                    // RESETCONNECTION rolls back what the pooled connection left open;
                    // RESETCONNECTIONSKIPTRAN keeps it.
                    if ((status & 0x08) != 0 && transaction != 0)
                        EndTransaction(reply, "ROLLBACK", 10);
                    EnvChange(reply, 18, [0], [0]);
                }
                bool open = true;
                switch (type)
                {
                    case 0x12: reply.Write(PreLogin()); break;
                    case 0x10: open = Login(data, reply); break;
                    case 0x01: Batch(Encoding.Unicode.GetString(data.AsSpan(Headers(data))), reply); break;
                    case 0x0E: Transaction(BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Headers(data))), reply); break;
                    case 0x06: Done(reply, 0x20, 0, 0); break;
                    default: Error(reply, 50000, "Unsupported request type " + type, 16); Done(reply, 0x02, 0, 0); break;
                }
                Send(((MemoryStream)reply.BaseStream).ToArray());
                if (!open)
                    break;
            }
        }
        catch (IOException) { }
        finally
        {
            db?.Dispose();
            client.Dispose();
        }
    }

    byte[] Read(out int type, out int status)
    {
        var data = new MemoryStream();
        byte[] header = new byte[8];
        stream.ReadExactly(header);
        type = header[0];
        status = header[1];
        while (true)
        {
            byte[] body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
            stream.ReadExactly(body);
            data.Write(body);
            if ((header[1] & 0x01) != 0)
                return data.ToArray();
            stream.ReadExactly(header);
        }
    }

    void Send(byte[] tokens)
    {
        int offset = 0;
        for (byte id = 1; ; id++)
        {
            int length = Math.Min(PacketSize - 8, tokens.Length - offset);
            bool last = offset + length == tokens.Length;
            byte[] header = [0x04, (byte)(last ? 0x01 : 0x00), 0, 0, 0, 0, id, 0];
            BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(2), (ushort)(length + 8));
            stream.Write(header);
            stream.Write(tokens, offset, length);
            offset += length;
            if (last)
                return;
        }
    }

    // ALL_HEADERS in front of a batch or transaction request: its first DWORD is its length.
    static int Headers(byte[] data) => BinaryPrimitives.ReadInt32LittleEndian(data);

    static byte[] PreLogin()
    {
        // Options VERSION, ENCRYPTION (0x02: not supported), INSTOPT and MARS, then their data.
        return [0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF,
                15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00];
    }

    bool Login(byte[] data, BinaryWriter reply)
    {
        // LOGIN7 keeps the offset and length (in characters) of the database name at 68 and 70.
        int offset = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(68));
        string name = Encoding.Unicode.GetString(data, offset, BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(70)) * 2);
        // Only the database name is read from LOGIN7; the user name and password are never
        // checked, so any login to a loaded database succeeds, while SQL Server refuses a login
        // whose credentials do not match.
        if (!databases.TryGetValue(name, out string connection))
        {
            Error(reply, 4060, $"Cannot open database \"{name}\" requested by the login. The login failed.", 11);
            Done(reply, 0x02, 0, 0);
            return false;
        }
        db = new SqliteConnection(connection);
        db.Open();
        EnvChange(reply, 1, BVarchar(name), BVarchar("master"));
        EnvChange(reply, 7, [5, 0x09, 0x04, 0xD0, 0x00, 0x34], [0]);
        Token(reply, 0xAD, [0x01, 0x74, 0x00, 0x00, 0x04, .. BVarchar("SQL Server stand-in"), 15, 0, 0x07, 0xD0]);
        EnvChange(reply, 4, BVarchar(PacketSize.ToString()), BVarchar(PacketSize.ToString()));
        Done(reply, 0, 0, 0);
        return true;
    }

    void Batch(string sql, BinaryWriter reply)
    {
        var results = new List<(string[] Names, char[] Kinds, List<object[]> Rows)>();
        int affected;
        try
        {
            using var command = db.CreateCommand();
            command.CommandText = Tsql.ToSqlite(sql);
            using var reader = command.ExecuteReader();
            do
            {
                if (reader.FieldCount == 0)
                    continue;
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                // Each column goes out only as int, bigint, float or nvarchar(max), picked from
                // the values SQLite returned, so a date, decimal or bit column that SQL Server
                // would describe by its own type reaches the client here as a number or as text.
                var kinds = Enumerable.Range(0, reader.FieldCount).Select(c => Kind(rows.Select(r => r[c]), reader.GetDataTypeName(c))).ToArray();
                results.Add((names, kinds, rows));
            } while (reader.NextResult());
            affected = reader.RecordsAffected;
        }
        catch (SqliteException e)
        {
            // The error number is 50000 plus SQLite's code and the message is SQLite's, not the
            // number and text SQL Server would give for the same fault.
            Error(reply, 50000 + e.SqliteErrorCode, e.Message, 16);
            Done(reply, 0x02, 0, 0);
            return;
        }
        if (results.Count == 0)
            Done(reply, (ushort)(affected >= 0 ? 0x10 : 0), 0, Math.Max(affected, 0));
        for (int i = 0; i < results.Count; i++)
        {
            var (names, kinds, rows) = results[i];
            ColMetadata(reply, names, kinds);
            foreach (object[] row in rows)
                Row(reply, row, kinds);
            Done(reply, (ushort)(0x10 | (i < results.Count - 1 ? 0x01 : 0)), 0xC1, rows.Count);
        }
    }

    // 'i' int, 'b' bigint, 'f' float, 's' nvarchar(max): from the values, else the declared type.
    static char Kind(IEnumerable<object> values, string declared)
    {
        var present = values.Where(v => v is not DBNull).ToList();
        if (present.Count == 0)
            return declared.Contains("INT", StringComparison.OrdinalIgnoreCase) ? 'i'
                : Regex.IsMatch(declared, "REAL|FLOA|DOUB", RegexOptions.IgnoreCase) ? 'f' : 's';
        if (present.All(v => v is long))
            return present.All(v => (long)v >= int.MinValue && (long)v <= int.MaxValue) ? 'i' : 'b';
        return present.All(v => v is long || v is double) ? 'f' : 's';
    }

    static void ColMetadata(BinaryWriter reply, string[] names, char[] kinds)
    {
        reply.Write((byte)0x81);
        reply.Write((ushort)names.Length);
        for (int c = 0; c < names.Length; c++)
        {
            reply.Write(0u);
            reply.Write((ushort)0x0001);
            switch (kinds[c])
            {
                case 'i': reply.Write([0x26, 4]); break;
                case 'b': reply.Write([0x26, 8]); break;
                case 'f': reply.Write([0x6D, 8]); break;
                default: reply.Write([0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34]); break;
            }
            string name = names[c].Length > 128 ? names[c][..128] : names[c];
            reply.Write(BVarchar(name));
        }
    }

    static void Row(BinaryWriter reply, object[] row, char[] kinds)
    {
        reply.Write((byte)0xD1);
        for (int c = 0; c < row.Length; c++)
        {
            bool isNull = row[c] is DBNull;
            switch (kinds[c])
            {
                case 'i': reply.Write((byte)(isNull ? 0 : 4)); if (!isNull) reply.Write((int)(long)row[c]); break;
                case 'b': reply.Write((byte)(isNull ? 0 : 8)); if (!isNull) reply.Write((long)row[c]); break;
                case 'f': reply.Write((byte)(isNull ? 0 : 8)); if (!isNull) reply.Write(Convert.ToDouble(row[c])); break;
                default:
                    // PLP: total length, one chunk, then a zero-length chunk that ends it.
                    if (isNull)
                    {
                        reply.Write(ulong.MaxValue);
                        break;
                    }
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(row[c], CultureInfo.InvariantCulture));
                    reply.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        reply.Write(text.Length);
                        reply.Write(text);
                    }
                    reply.Write(0);
                    break;
            }
        }
    }

    void Transaction(int request, BinaryWriter reply)
    {
        try
        {
            switch (request)
            {
                case 5:
                    Execute("BEGIN");
                    transaction = Interlocked.Increment(ref transactions);
                    EnvChange(reply, 8, BVarbyte(BitConverter.GetBytes(transaction)), [0]);
                    break;
                case 7: EndTransaction(reply, "COMMIT", 9); break;
                case 8: EndTransaction(reply, "ROLLBACK", 10); break;
                // Only begin, commit and rollback are served here; other transaction-manager
                // requests, such as saving a savepoint, get an error, where SQL Server would carry
                // them out.
                default: throw new NotSupportedException("Unsupported transaction request " + request);
            }
            Done(reply, 0, 0, 0);
        }
        catch (Exception e) when (e is SqliteException || e is NotSupportedException)
        {
            Error(reply, 50000, e.Message, 16);
            Done(reply, 0x02, 0, 0);
        }
    }

    void EndTransaction(BinaryWriter reply, string sql, byte change)
    {
        Execute(sql);
        EnvChange(reply, change, [0], BVarbyte(BitConverter.GetBytes(transaction)));
        transaction = 0;
    }

    void Execute(string sql)
    {
        using var command = db.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    static byte[] BVarchar(string text) => [(byte)text.Length, .. Encoding.Unicode.GetBytes(text)];

    static byte[] BVarbyte(byte[] bytes) => [(byte)bytes.Length, .. bytes];

    static void Token(BinaryWriter reply, byte token, byte[] body)
    {
        reply.Write(token);
        reply.Write((ushort)body.Length);
        reply.Write(body);
    }

    static void EnvChange(BinaryWriter reply, byte type, byte[] newValue, byte[] oldValue) =>
        Token(reply, 0xE3, [type, .. newValue, .. oldValue]);

    static void Error(BinaryWriter reply, int number, string message, byte severity)
    {
        var body = new BinaryWriter(new MemoryStream());
        body.Write(number);
        body.Write((byte)1);
        body.Write(severity);
        body.Write((ushort)message.Length);
        body.Write(Encoding.Unicode.GetBytes(message));
        body.Write(BVarchar("127.0.0.1"));
        body.Write(BVarchar(""));
        body.Write(1);
        Token(reply, 0xAA, ((MemoryStream)body.BaseStream).ToArray());
    }

    static void Done(BinaryWriter reply, ushort status, ushort command, long rows)
    {
        reply.Write((byte)0xFD);
        reply.Write(status);
        reply.Write(command);
        reply.Write(rows);
    }
}
