// SQL Server stand-in: answers Microsoft.Data.SqlClient over TDS on 127.0.0.1 and runs each statement on SQLite.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

var db = new SqliteConnectionStringBuilder { DataSource = args[1] }.ToString();
if (!File.Exists(args[1]))
{
    using var connection = new SqliteConnection(db);
    connection.Open();
    using var create = connection.CreateCommand();
    create.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"));
    create.ExecuteNonQuery();
}
var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{args[0]} with {args[1]}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => Serve(client));
}

async Task Serve(TcpClient client)
{
    using var _ = client;
    using var connection = new SqliteConnection(db);
    connection.Open();
    var stream = client.GetStream();
    var collation = new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    try
    {
        while (true)
        {
            var (type, data) = await Receive(stream);
            var reply = new BinaryWriter(new MemoryStream(), Encoding.Unicode);
            if (type == 0x12)
                reply.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
            else if (type == 0x10)
            {
                // Answers every login without reading the packet, so any user, password or
                // database name is accepted, unlike SQL Server, which checks them.
                reply.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
                reply.Write(collation);
                reply.Write(new byte[] { 0, 0xAD, 22, 0, 1, 0x74, 0, 0, 4, 6 });
                reply.Write("SQLite".ToCharArray());
                reply.Write(new byte[] { 16, 0, 0, 0 });
                Done(reply, 0, 0);
            }
            else if (type == 0x01)
                Run(reply, connection, Encoding.Unicode.GetString(data.AsSpan(BitConverter.ToInt32(data))), []);
            else if (type == 0x03)
            {
                var request = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
                request.BaseStream.Position = request.ReadInt32() + 6;
                var values = new List<(string Name, string? Value)>();
                while (request.BaseStream.Position < data.Length)
                {
                    var name = new string(request.ReadChars(request.ReadByte()));
                    request.ReadBytes(2);
                    var length = request.ReadUInt16();
                    request.ReadBytes(5);
                    var value = new MemoryStream();
                    if (length == 0xFFFF && request.ReadUInt64() != ulong.MaxValue)
                        for (var chunk = request.ReadInt32(); chunk > 0; chunk = request.ReadInt32())
                            value.Write(request.ReadBytes(chunk));
                    else if (length != 0xFFFF && (length = request.ReadUInt16()) != 0xFFFF)
                        value.Write(request.ReadBytes(length));
                    else
                        value = null;
                    // Every parameter value is decoded as UTF-16 text whatever type the client
                    // declared, so SQLite binds only strings or null, whereas SQL Server keeps the
                    // declared types.
                    values.Add((name, value == null ? null : Encoding.Unicode.GetString(value.ToArray())));
                }
                Run(reply, connection, values[0].Value!, values.Where(v => v.Name != "").ToList());
            }
            await Send(stream, ((MemoryStream)reply.BaseStream).ToArray());
        }
    }
    catch (IOException)
    {
    }

    void Run(BinaryWriter reply, SqliteConnection connection, string sql, List<(string Name, string? Value)> parameters)
    {
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, (object?)value ?? DBNull.Value);
            using var reader = command.ExecuteReader();
            long rows = 0;
            if (reader.FieldCount > 0)
            {
                var more = reader.Read();
                // Only BIT and INT/INTEGER keep a type of their own; every other SQLite column,
                // including REAL, is sent as text, unlike SQL Server, which reports each column's
                // own type.
                var types = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToUpperInvariant() switch
                {
                    "BIT" => (byte)0x68,
                    "INT" or "INTEGER" => (byte)0x26,
                    _ => (byte)0xE7,
                }).ToArray();
                reply.Write((byte)0x81);
                reply.Write((ushort)types.Length);
                for (var i = 0; i < types.Length; i++)
                {
                    reply.Write(0);
                    reply.Write((ushort)1);
                    reply.Write(types[i]);
                    if (types[i] == 0xE7)
                    {
                        reply.Write((ushort)8000);
                        reply.Write(collation);
                    }
                    else
                        reply.Write((byte)(types[i] == 0x68 ? 1 : 4));
                    reply.Write((byte)reader.GetName(i).Length);
                    reply.Write(reader.GetName(i).ToCharArray());
                }
                for (; more; more = reader.Read(), rows++)
                {
                    reply.Write((byte)0xD1);
                    for (var i = 0; i < types.Length; i++)
                    {
                        var value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                        if (types[i] == 0xE7)
                        {
                            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                            reply.Write((ushort)(value == null ? 0xFFFF : text!.Length * 2));
                            reply.Write((text ?? "").ToCharArray());
                        }
                        else if (value == null)
                            reply.Write((byte)0);
                        else if (types[i] == 0x68)
                            reply.Write(new byte[] { 1, (byte)(Convert.ToInt64(value) != 0 ? 1 : 0) });
                        else
                        {
                            reply.Write((byte)4);
                            reply.Write(Convert.ToInt32(value));
                        }
                    }
                }
            }
            Done(reply, 0x10, reader.FieldCount > 0 ? rows : reader.RecordsAffected);
        }
        catch (Exception e)
        {
            reply.BaseStream.SetLength(0);
            reply.Write((byte)0xAA);
            reply.Write((ushort)(14 + e.Message.Length * 2));
            // Any SQLite failure becomes one error with number 50000 carrying SQLite's message,
            // where SQL Server sends its own error numbers.
            reply.Write(50000);
            reply.Write(new byte[] { 1, 16 });
            reply.Write((ushort)e.Message.Length);
            reply.Write(e.Message.ToCharArray());
            reply.Write(new byte[] { 0, 0, 1, 0, 0, 0 });
            Done(reply, 0x02, 0);
        }
    }
}

static void Done(BinaryWriter reply, ushort status, long rows)
{
    reply.Write((byte)0xFD);
    reply.Write(status);
    reply.Write((ushort)0xC1);
    reply.Write(rows);
}

static async Task<(byte, byte[])> Receive(Stream stream)
{
    var message = new MemoryStream();
    var header = new byte[8];
    do
    {
        await stream.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8];
        await stream.ReadExactlyAsync(body);
        message.Write(body);
    } while ((header[1] & 1) == 0);
    return (header[0], message.ToArray());
}

static async Task Send(Stream stream, byte[] data)
{
    for (int at = 0, id = 1; ; at += 4088, id++)
    {
        var size = Math.Min(4088, data.Length - at);
        var packet = new byte[size + 8];
        packet[0] = 4;
        packet[1] = (byte)(at + size == data.Length ? 1 : 0);
        BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(size + 8));
        packet[6] = (byte)id;
        data.AsSpan(at, size).CopyTo(packet.AsSpan(8));
        await stream.WriteAsync(packet);
        if (at + size == data.Length)
            return;
    }
}
