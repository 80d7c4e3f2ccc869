// Stand-in for SQL Server, not SQL Server itself: it speaks the part of TDS 7.4 that
// MMDPrintPDF's SqlClient uses, on localhost port 1433, and hands every statement to a
// SQLite database file. A new file first gets the program's schema (MMDPrintPDF.sql).
// Usage: SqlServer <database file> <user name> <password>
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

// Listens for TDS clients on the loopback port and serves each on its own thread, answering
// pre-login, login, SQL batches and sp_executesql calls. Each connection runs its statements on
// its own SQLite connection to the given file, whose schema comes from MMDPrintPDF.sql when the
// file is new.
string dbFile = args[0], user = args[1], password = args[2];
byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
bool isNew = !File.Exists(dbFile);
using (var db = new SqliteConnection("Data Source=" + dbFile))
{
    db.Open();
    if (isNew)
        new SqliteCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "MMDPrintPDF.sql")), db).ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, 1433);
listener.Start();
Console.WriteLine("SQL Server stand-in listening on localhost:1433, database " + dbFile);
while (true)
{
    var client = listener.AcceptTcpClient();
    new Thread(() => Serve(client)).Start();
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    using var db = new SqliteConnection("Data Source=" + dbFile);
    db.Open();
    try
    {
        while (true)
        {
            var (type, message) = Receive(stream);
            var reply = new BinaryWriter(new MemoryStream());
            if (type == 0x12)
                PreLogin(reply);
            else if (type == 0x10)
                Login(reply, message);
            else if (type == 0x01)
                Execute(reply, db, Encoding.Unicode.GetString(message[BitConverter.ToInt32(message, 0)..]), null, false);
            else if (type == 0x03)
                Rpc(reply, db, message);
            else
                continue;
            Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
        }
    }
    catch (EndOfStreamException) { }
    catch (IOException) { }
    finally { client.Close(); }
}

// A message may span several packets; the last one has status bit 0x01.
(byte, byte[]) Receive(Stream stream)
{
    var message = new MemoryStream();
    byte type, status;
    do
    {
        var header = ReadExactly(stream, 8);
        type = header[0]; status = header[1];
        message.Write(ReadExactly(stream, (header[2] << 8 | header[3]) - 8));
    } while ((status & 0x01) == 0);
    return (type, message.ToArray());
}

byte[] ReadExactly(Stream stream, int count)
{
    var buffer = new byte[count];
    stream.ReadExactly(buffer);
    return buffer;
}

void Send(Stream stream, byte[] data)
{
    const int size = 4096;
    byte id = 1;
    for (int at = 0; at == 0 || at < data.Length; at += size - 8)
    {
        int length = Math.Min(size - 8, data.Length - at);
        bool last = at + length >= data.Length;
        stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 });
        stream.Write(data, at, length);
    }
}

void PreLogin(BinaryWriter w)
{
    // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; offsets count from byte 0.
    w.Write(new byte[] { 0x00, 0, 26, 0, 6, 0x01, 0, 32, 0, 1, 0x02, 0, 33, 0, 1, 0x03, 0, 34, 0, 0, 0x04, 0, 34, 0, 1, 0xFF });
    w.Write(new byte[] { 16, 0, 0, 0, 0, 0, 0x02, 0, 0 });
}

void Login(BinaryWriter w, byte[] m)
{
    string Field(int at) => Encoding.Unicode.GetString(m, BitConverter.ToUInt16(m, at), BitConverter.ToUInt16(m, at + 2) * 2);
    int passwordAt = BitConverter.ToUInt16(m, 44);
    var secret = new byte[BitConverter.ToUInt16(m, 46) * 2];
    for (int i = 0; i < secret.Length; i++)
    {
        int b = m[passwordAt + i] ^ 0xA5;
        secret[i] = (byte)((b << 4 | b >> 4) & 0xFF);
    }
    string name = Field(40);
    // Only the one user name and password given on the command line are accepted, unlike SQL
    // Server, which checks its own logins.
    if (name != user || Encoding.Unicode.GetString(secret) != password)
    {
        Error(w, 18456, 14, "Login failed for user '" + name + "'.");
        Done(w, 0xFD, 0x0002, 0);
        return;
    }
    Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 0x04 }); BVarChar(t, "SQL Server stand-in"); t.Write(new byte[] { 16, 0, 0, 0 }); });
    // The database the client asks for is reported as current without any check, whereas SQL
    // Server refuses a login to a database that does not exist.
    Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, Field(68)); BVarChar(t, "master"); });
    Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
    Token(w, 0xE3, t => { t.Write((byte)4); BVarChar(t, "4096"); BVarChar(t, "4096"); });
    Done(w, 0xFD, 0, 0);
}

// sp_executesql: the statement, the parameter declarations, then the values by name.
void Rpc(BinaryWriter w, SqliteConnection db, byte[] m)
{
    var r = new BinaryReader(new MemoryStream(m));
    r.BaseStream.Position = r.ReadInt32();
    ushort nameLength = r.ReadUInt16();
    if (nameLength == 0xFFFF)
        r.ReadUInt16();
    else
        r.ReadBytes(nameLength * 2);
    r.ReadUInt16();
    string statement = null;
    var command = new SqliteCommand();
    for (int i = 0; r.BaseStream.Position < m.Length; i++)
    {
        string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
        r.ReadByte();
        string value = ReadNVarChar(r);
        if (i == 0)
            statement = value;
        else if (i > 1)
            command.Parameters.AddWithValue(name, (object)value ?? DBNull.Value);
    }
    Execute(w, db, statement, command, true);
}

string ReadNVarChar(BinaryReader r)
{
    if (r.ReadByte() != 0xE7)
        throw new NotSupportedException("Only NVARCHAR parameters are served.");
    ushort max = r.ReadUInt16();
    r.ReadBytes(5);
    if (max != 0xFFFF)
    {
        ushort length = r.ReadUInt16();
        return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
    }
    if (r.ReadUInt64() == ulong.MaxValue)
        return null;
    var text = new MemoryStream();
    for (uint chunk = r.ReadUInt32(); chunk != 0; chunk = r.ReadUInt32())
        text.Write(r.ReadBytes((int)chunk));
    return Encoding.Unicode.GetString(text.ToArray());
}

// Runs one statement on SQLite, after the few rewrites that Form1's T-SQL needs.
void Execute(BinaryWriter w, SqliteConnection db, string sql, SqliteCommand command, bool rpc)
{
    var top = Regex.Match(sql, @"\btop\s+(\d+)\s", RegexOptions.IgnoreCase);
    if (top.Success)
        sql = sql.Remove(top.Index, top.Length) + " LIMIT " + top.Groups[1].Value;
    sql = Regex.Replace(sql, @"\bwith\s*\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
    sql = Regex.Replace(sql, @"\bisnull\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
    sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "datetime('now','localtime')", RegexOptions.IgnoreCase);
    command ??= new SqliteCommand();
    command.Connection = db;
    command.CommandText = sql;
    byte done = rpc ? (byte)0xFF : (byte)0xFD;
    try
    {
        using var reader = command.ExecuteReader();
        if (reader.FieldCount == 0)
        {
            Done(w, done, 0x0010, reader.RecordsAffected);
        }
        else
        {
            var integer = new bool[reader.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // Only integer columns keep a numeric type; every other column, dates included,
                // reaches the client as NVARCHAR text, unlike SQL Server, which sends each
                // column's own type.
                integer[i] = reader.GetDataTypeName(i).ToUpperInvariant().Contains("INT");
                w.Write(0u);
                w.Write((ushort)0x0001);
                if (integer[i])
                    w.Write(new byte[] { 0x26, 8 });
                else
                {
                    w.Write((byte)0xE7);
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                BVarChar(w, reader.GetName(i));
            }
            int rows = 0;
            for (; reader.Read(); rows++)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    if (integer[i])
                    {
                        w.Write((byte)(reader.IsDBNull(i) ? 0 : 8));
                        if (!reader.IsDBNull(i))
                            w.Write(reader.GetInt64(i));
                    }
                    else if (reader.IsDBNull(i))
                        w.Write((ushort)0xFFFF);
                    else
                    {
                        var text = Encoding.Unicode.GetBytes(reader.GetString(i));
                        w.Write((ushort)text.Length);
                        w.Write(text);
                    }
                }
            }
            Done(w, done, 0x0010, rows);
        }
    }
    catch (SqliteException ex)
    {
        // Every SQLite error gets number 50000 and severity 16, not SQL Server's own error
        // numbers.
        Error(w, 50000, 16, ex.Message);
        Done(w, done, 0x0002, 0);
    }
    if (rpc)
    {
        w.Write((byte)0x79);
        w.Write(0);
        Done(w, 0xFE, 0, 0);
    }
}

void Error(BinaryWriter w, int number, byte severity, string message)
{
    Token(w, 0xAA, t =>
    {
        t.Write(number);
        t.Write((byte)1);
        t.Write(severity);
        t.Write((ushort)message.Length);
        t.Write(Encoding.Unicode.GetBytes(message));
        BVarChar(t, "localhost");
        BVarChar(t, "");
        t.Write(1);
    });
}

void Done(BinaryWriter w, byte token, ushort status, long rows)
{
    w.Write(token);
    w.Write(status);
    w.Write((ushort)0);
    w.Write(rows);
}

// A token whose body starts with its own ushort length.
void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
{
    var t = new BinaryWriter(new MemoryStream());
    body(t);
    var bytes = ((MemoryStream)t.BaseStream).ToArray();
    w.Write(token);
    w.Write((ushort)bytes.Length);
    w.Write(bytes);
}

void BVarChar(BinaryWriter w, string text)
{
    w.Write((byte)text.Length);
    w.Write(Encoding.Unicode.GetBytes(text));
}
