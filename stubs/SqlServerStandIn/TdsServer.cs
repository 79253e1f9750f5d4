// Stand-in for SQL Server's network side: a plain TDS 7.4 endpoint on 127.0.0.1 that Microsoft.Data.SqlClient
// reaches with SQL authentication and Encrypt=Optional. It runs no T-SQL: every batch and sp_executesql call is
// handed to the Estate, which recognises the project's scripts and answers them from the estate file.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

/// <summary>A result set, an affected-row count or an error, as the estate answers a request.</summary>
public abstract record Answer;

/// <summary>Columns and rows; values are string, int, byte, long, bool, Guid, DateTime or null.</summary>
public sealed record ResultSet(IReadOnlyList<Column> Columns, IReadOnlyList<object?[]> Rows) : Answer;

/// <summary>An error as SQL Server raises it.</summary>
public sealed record SqlError(int Number, string Message, byte Class = 16) : Answer;

public enum ColumnType { NVarChar, Int, TinyInt, BigInt, Bit, Guid, DateTime2 }

public sealed record Column(string Name, ColumnType Type);

/// <summary>Accepts TDS clients on 127.0.0.1 and answers them from an <see cref="Estate"/>.</summary>
public sealed class TdsServer : IDisposable
{
    private const int PacketSize = 4096;
    private static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];   // Latin1_General, case-insensitive

    private readonly TcpListener _listener;
    private readonly Estate _estate;
    private readonly CancellationTokenSource _stop = new();

    public TdsServer(Estate estate, int port = 0)
    {
        _estate = estate;
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The data source to put in a connection string.</summary>
    public string DataSource => $"127.0.0.1,{Port}";

    public TdsServer Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptAsync);
        return this;
    }

    public void Dispose()
    {
        _stop.Cancel();
        _listener.Stop();
    }

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            Login? login = null;
            try
            {
                while (await ReadMessageAsync(stream) is var (type, body))
                {
                    switch (type)
                    {
                        case 0x12:
                            await SendAsync(stream, PreloginReply());
                            break;
                        case 0x10:
                            var (reply, accepted) = LoginReply(body);
                            await SendAsync(stream, reply);
                            if (accepted is null) return;
                            login = accepted;
                            break;
                        case 0x01 when login is not null:
                            await SendAsync(stream, Reply(_estate.Answer(BatchText(body), new(), login), rpc: false));
                            break;
                        case 0x03 when login is not null:
                            var (text, parameters) = ReadRpc(body);
                            await SendAsync(stream, Reply(_estate.Answer(text, parameters, login), rpc: true));
                            break;
                        case 0x06:
                            await SendAsync(stream, Done(0xFD, 0x0020, 0));
                            break;
                        default:
                            return;
                    }
                }
            }
            catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        }
    }

    // ---- Packets -------------------------------------------------------------------------------

    private static async Task<(byte Type, byte[] Body)?> ReadMessageAsync(NetworkStream stream)
    {
        var body = new MemoryStream();
        var header = new byte[8];
        while (true)
        {
            if (!await ReadExactlyAsync(stream, header)) return null;
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var data = new byte[length - 8];
            if (!await ReadExactlyAsync(stream, data)) return null;
            body.Write(data);
            if ((header[1] & 0x01) != 0) return (header[0], body.ToArray());
        }
    }

    private static async Task<bool> ReadExactlyAsync(NetworkStream stream, byte[] buffer)
    {
        try
        {
            await stream.ReadExactlyAsync(buffer);
            return true;
        }
        catch (EndOfStreamException) { return false; }
    }

    private static async Task SendAsync(NetworkStream stream, byte[] tokens)
    {
        byte id = 1;
        var offset = 0;
        do
        {
            var chunk = Math.Min(PacketSize - 8, tokens.Length - offset);
            var packet = new byte[chunk + 8];
            packet[0] = 0x04;
            packet[1] = (byte)(offset + chunk == tokens.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)packet.Length);
            packet[6] = id++;
            tokens.AsSpan(offset, chunk).CopyTo(packet.AsSpan(8));
            await stream.WriteAsync(packet);
            offset += chunk;
        } while (offset < tokens.Length);
    }

    // ---- Prelogin and login --------------------------------------------------------------------

    /// <summary>Version, and encryption not supported: the client then sends everything in the clear.</summary>
    private static byte[] PreloginReply()
    {
        // The version bytes are fixed, so prelogin reports the same version whatever
        // ProductVersion the estate gives, as the login acknowledgement does. No thread id is
        // sent, and MARS is off.
        byte[][] options = [[16, 0, 0x10, 0x27, 0, 0], [0x02], [0x00], [], [0x00]];
        var w = new Writer();
        var offset = options.Length * 5 + 1;
        for (var i = 0; i < options.Length; i++)
        {
            w.Byte((byte)i);
            w.UShortBigEndian((ushort)offset);
            w.UShortBigEndian((ushort)options[i].Length);
            offset += options[i].Length;
        }
        w.Byte(0xFF);
        foreach (var option in options) w.Bytes(option);
        return w.ToArray();
    }

    private (byte[] Reply, Login? Accepted) LoginReply(byte[] body)
    {
        string Field(int at) =>
            Encoding.Unicode.GetString(body, BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(at)), 2 * BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(at + 2)));

        var user = Field(40);
        var scrambled = body.AsSpan(BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(44)), 2 * BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(46))).ToArray();
        for (var i = 0; i < scrambled.Length; i++)
        {
            var b = (byte)(scrambled[i] ^ 0xA5);
            scrambled[i] = (byte)((b << 4) | (b >> 4));
        }
        var password = Encoding.Unicode.GetString(scrambled);
        var login = _estate.Logins.FirstOrDefault(l => l.User == user && l.Password == password);

        var w = new Writer();
        if (login is null)
        {
            Error(w, new SqlError(18456, $"Login failed for user '{user}'.", 14));
            w.Bytes(Done(0xFD, 0x0002, 0));
            return (w.ToArray(), null);
        }

        // The session always starts in master and the client's requested initial database is not
        // looked at, unlike SQL Server, which switches to it.
        EnvChange(w, 1, Encoding.Unicode.GetBytes("master"), true);
        EnvChange(w, 7, Collation, false);
        // The packet size is fixed at 4096 whatever size the client asked for, where SQL Server
        // takes the client's request.
        EnvChange(w, 4, Encoding.Unicode.GetBytes(PacketSize.ToString()), true);
        var program = Encoding.Unicode.GetBytes("Microsoft SQL Server");
        w.Byte(0xAD);
        w.UShort((ushort)(1 + 4 + 1 + program.Length + 4));
        w.Byte(0x01);
        w.Bytes([0x74, 0x00, 0x00, 0x04]);
        w.Byte((byte)(program.Length / 2));
        w.Bytes(program);
        w.Bytes([16, 0, 0x10, 0x27]);
        if ((body[27] & 0x10) != 0)   // the client asked for feature extensions: none is acknowledged
        {
            w.Byte(0xAE);
            w.Byte(0xFF);
        }
        w.Bytes(Done(0xFD, 0, 0));
        return (w.ToArray(), login);
    }

    private static void EnvChange(Writer w, byte type, byte[] value, bool text)
    {
        w.Byte(0xE3);
        w.UShort((ushort)(1 + 1 + value.Length + 1));
        w.Byte(type);
        w.Byte((byte)(text ? value.Length / 2 : value.Length));
        w.Bytes(value);
        w.Byte(0);
    }

    // ---- Requests ------------------------------------------------------------------------------

    private static int SkipHeaders(byte[] body) => (int)BinaryPrimitives.ReadUInt32LittleEndian(body);

    private static string BatchText(byte[] body)
    {
        var start = SkipHeaders(body);
        return Encoding.Unicode.GetString(body, start, body.Length - start);
    }

    /// <summary>An sp_executesql call: the statement, and the named parameters with their values.</summary>
    private static (string Text, Dictionary<string, object?> Parameters) ReadRpc(byte[] body)
    {
        var r = new Reader(body, SkipHeaders(body));
        var nameLength = r.UShort();
        if (nameLength == 0xFFFF) r.UShort(); else r.Skip(2 * nameLength);
        r.UShort();
        var values = new List<(string Name, object? Value)>();
        while (!r.AtEnd)
        {
            var name = Encoding.Unicode.GetString(r.Take(2 * r.Byte()));
            r.Byte();
            values.Add((name.TrimStart('@'), r.Value()));
        }
        // Whatever procedure is named, the call is treated as sp_executesql: the first parameter
        // is the statement, the second (the declarations) is dropped, and the rest become named
        // values. SQL Server would run the named procedure.
        var text = values.Count > 0 ? values[0].Value as string ?? "" : "";
        return (text, values.Skip(2).ToDictionary(v => v.Name, v => v.Value, StringComparer.OrdinalIgnoreCase));
    }

    // ---- Replies -------------------------------------------------------------------------------

    private static byte[] Reply(Answer answer, bool rpc)
    {
        var w = new Writer();
        var doneToken = rpc ? (byte)0xFF : (byte)0xFD;
        switch (answer)
        {
            case SqlError error:
                Error(w, error);
                w.Bytes(Done(doneToken, 0x0002, 0));
                break;
            case ResultSet set:
                ColumnMetadata(w, set.Columns);
                foreach (var row in set.Rows) Row(w, set.Columns, row);
                w.Bytes(Done(doneToken, 0x0010, set.Rows.Count));
                break;
        }
        if (rpc)
        {
            w.Byte(0x79);
            w.Int(answer is SqlError ? -6 : 0);
            w.Bytes(Done(0xFE, 0, 0));
        }
        return w.ToArray();
    }

    private static byte[] Done(byte token, ushort status, long rows)
    {
        var w = new Writer();
        w.Byte(token);
        w.UShort(status);
        w.UShort(0xC1);
        w.Long(rows);
        return w.ToArray();
    }

    private static void Error(Writer w, SqlError error)
    {
        var message = Encoding.Unicode.GetBytes(error.Message);
        var server = Encoding.Unicode.GetBytes("standin");
        w.Byte(0xAA);
        w.UShort((ushort)(4 + 1 + 1 + 2 + message.Length + 1 + server.Length + 1 + 4));
        w.Int(error.Number);
        w.Byte(1);
        w.Byte(error.Class);
        w.UShort((ushort)(message.Length / 2));
        w.Bytes(message);
        w.Byte((byte)(server.Length / 2));
        w.Bytes(server);
        w.Byte(0);
        w.Int(1);
    }

    private static void ColumnMetadata(Writer w, IReadOnlyList<Column> columns)
    {
        w.Byte(0x81);
        w.UShort((ushort)columns.Count);
        foreach (var column in columns)
        {
            w.Int(0);
            // Every column is described as nullable, whatever nullability SQL Server would report.
            w.UShort(0x0001);   // nullable
            switch (column.Type)
            {
                case ColumnType.NVarChar: w.Byte(0xE7); w.UShort(8000); w.Bytes(Collation); break;
                case ColumnType.Int: w.Byte(0x26); w.Byte(4); break;
                case ColumnType.TinyInt: w.Byte(0x26); w.Byte(1); break;
                case ColumnType.BigInt: w.Byte(0x26); w.Byte(8); break;
                case ColumnType.Bit: w.Byte(0x68); w.Byte(1); break;
                case ColumnType.Guid: w.Byte(0x24); w.Byte(16); break;
                case ColumnType.DateTime2: w.Byte(0x2A); w.Byte(7); break;
            }
            var name = Encoding.Unicode.GetBytes(column.Name);
            w.Byte((byte)(name.Length / 2));
            w.Bytes(name);
        }
    }

    private static void Row(Writer w, IReadOnlyList<Column> columns, object?[] values)
    {
        w.Byte(0xD1);
        for (var i = 0; i < columns.Count; i++)
        {
            var value = values[i];
            if (value is null)
            {
                if (columns[i].Type == ColumnType.NVarChar) w.UShort(0xFFFF); else w.Byte(0);
                continue;
            }
            switch (columns[i].Type)
            {
                case ColumnType.NVarChar:
                    var text = Encoding.Unicode.GetBytes(value.ToString() is { Length: > 4000 } s ? s[..4000] : value.ToString()!);
                    w.UShort((ushort)text.Length);
                    w.Bytes(text);
                    break;
                case ColumnType.Int: w.Byte(4); w.Int(Convert.ToInt32(value)); break;
                case ColumnType.TinyInt: w.Byte(1); w.Byte(Convert.ToByte(value)); break;
                case ColumnType.BigInt: w.Byte(8); w.Long(Convert.ToInt64(value)); break;
                case ColumnType.Bit: w.Byte(1); w.Byte(Convert.ToBoolean(value) ? (byte)1 : (byte)0); break;
                case ColumnType.Guid: w.Byte(16); w.Bytes(((Guid)value).ToByteArray()); break;
                case ColumnType.DateTime2:
                    var at = (DateTime)value;
                    w.Byte(8);
                    var time = at.TimeOfDay.Ticks;
                    for (var b = 0; b < 5; b++) w.Byte((byte)(time >> (8 * b)));
                    var days = (int)(at.Date - DateTime.MinValue).TotalDays;
                    for (var b = 0; b < 3; b++) w.Byte((byte)(days >> (8 * b)));
                    break;
            }
        }
    }

    // ---- Bytes ---------------------------------------------------------------------------------

    private sealed class Writer
    {
        private readonly MemoryStream _bytes = new();
        public void Byte(byte b) => _bytes.WriteByte(b);
        public void Bytes(ReadOnlySpan<byte> b) => _bytes.Write(b);
        public void UShort(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, v); Bytes(s); }
        public void UShortBigEndian(ushort v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16BigEndian(s, v); Bytes(s); }
        public void Int(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); Bytes(s); }
        public void Long(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); Bytes(s); }
        public byte[] ToArray() => _bytes.ToArray();
    }

    private sealed class Reader(byte[] body, int position)
    {
        private int _at = position;
        public bool AtEnd => _at >= body.Length;
        public byte Byte() => body[_at++];
        public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(body.AsSpan(_at)); _at += 2; return v; }
        public uint UInt() { var v = BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(_at)); _at += 4; return v; }
        public void Skip(int count) => _at += count;
        public byte[] Take(int count) { var v = body.AsSpan(_at, count).ToArray(); _at += count; return v; }

        /// <summary>One parameter value after its TYPE_INFO: text, an integer, or null.</summary>
        public object? Value()
        {
            var type = Byte();
            switch (type)
            {
                case 0xE7 or 0xEF or 0xA7 or 0xAF:
                    var unicode = type is 0xE7 or 0xEF;
                    var max = UShort();
                    Skip(5);
                    byte[] data;
                    if (max == 0xFFFF)
                    {
                        if (BinaryPrimitives.ReadUInt64LittleEndian(body.AsSpan(_at)) == ulong.MaxValue) { Skip(8); return null; }
                        Skip(8);
                        var parts = new MemoryStream();
                        for (var chunk = UInt(); chunk > 0; chunk = UInt()) parts.Write(Take((int)chunk));
                        data = parts.ToArray();
                    }
                    else
                    {
                        var length = UShort();
                        if (length == 0xFFFF) return null;
                        data = Take(length);
                    }
                    return unicode ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
                case 0x26 or 0x68:
                    Byte();
                    var size = Byte();
                    var bytes = Take(size);
                    return size switch
                    {
                        0 => null,
                        1 => (long)bytes[0],
                        2 => (long)BinaryPrimitives.ReadInt16LittleEndian(bytes),
                        4 => (long)BinaryPrimitives.ReadInt32LittleEndian(bytes),
                        _ => BinaryPrimitives.ReadInt64LittleEndian(bytes),
                    };
                default:
                    // Parameter types other than character strings and int or bit are refused with
                    // an IOException, which ServeAsync catches, closing the connection without a
                    // reply. SQL Server accepts them.
                    throw new IOException($"parameter type 0x{type:X2} is not read by the stand-in");
            }
        }
    }
}
