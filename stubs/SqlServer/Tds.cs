// Part of the SQL Server stand-in: the TDS side. Reads client messages (prelogin, login, SQL batch,
// RPC, transaction manager requests, attention) and writes the tokens SqlClient expects.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public sealed class TdsConnection(TcpClient client, Database database)
{
    private const int PacketSize = 4096;
    private readonly NetworkStream _stream = client.GetStream();

    public async Task Serve()
    {
        using var session = new Session(database);
        try
        {
            while (true)
            {
                var (type, status, message) = await ReadMessage();
                if (message == null) return;
                if ((status & 0x08) != 0) session.Reset();
                var w = new TokenWriter();
                try
                {
                    switch (type)
                    {
                        case 0x12: await Send(0x04, PreloginResponse()); continue;
                        case 0x10: Login(w); break;
                        case 0x01: Batch(session, message, w); break;
                        case 0x03: Rpc(session, message, w); break;
                        case 0x0E: Transaction(session, message, w); break;
                        case 0x06: w.Done(0xFD, 0x0020, 0); break;
                        default: throw new NotSupportedException($"Unsupported TDS message type {type}");
                    }
                }
                catch (Exception e) when (e is NotSupportedException or ArgumentException or IndexOutOfRangeException)
                {
                    w = new TokenWriter();
                    w.Error(e.Message, 50000);
                    w.Done(0xFD, 0x0002, 0);
                }
                await Send(0x04, w.ToArray());
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        finally { client.Dispose(); }
    }

    private async Task<(byte Type, byte Status, byte[]? Message)> ReadMessage()
    {
        var body = new MemoryStream();
        var header = new byte[8];
        byte type = 0, status = 0;
        while (true)
        {
            if (!await ReadExactly(header)) return (0, 0, null);
            if (body.Length == 0) (type, status) = (header[0], header[1]);
            var length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            var data = new byte[length - 8];
            if (!await ReadExactly(data)) return (0, 0, null);
            body.Write(data);
            if ((header[1] & 0x01) != 0) return (type, status, body.ToArray());
        }
    }

    private async Task<bool> ReadExactly(byte[] buffer)
    {
        try { await _stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    private async Task Send(byte type, byte[] payload)
    {
        var offset = 0;
        byte id = 1;
        do
        {
            var size = Math.Min(PacketSize - 8, payload.Length - offset);
            var packet = new byte[size + 8];
            packet[0] = type;
            packet[1] = (byte)(offset + size == payload.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(size + 8));
            packet[6] = id++;
            payload.AsSpan(offset, size).CopyTo(packet.AsSpan(8));
            await _stream.WriteAsync(packet);
            offset += size;
        } while (offset < payload.Length);
    }

    private static byte[] PreloginResponse()
    {
        // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS, terminator
        byte[][] values = [[16, 0, 0x10, 0x00, 0, 0], [0x02], [0x00], [0, 0, 0, 0], [0x00]];
        byte[] tokens = [0x00, 0x01, 0x02, 0x03, 0x04];
        var ms = new MemoryStream();
        var offset = tokens.Length * 5 + 1;
        for (var i = 0; i < tokens.Length; i++)
        {
            ms.WriteByte(tokens[i]);
            ms.WriteByte((byte)(offset >> 8)); ms.WriteByte((byte)offset);
            ms.WriteByte(0); ms.WriteByte((byte)values[i].Length);
            offset += values[i].Length;
        }
        ms.WriteByte(0xFF);
        foreach (var v in values) ms.Write(v);
        return ms.ToArray();
    }

    /// <summary>
    /// The login message is never read, so any user and password is accepted and the database is
    /// always reported as master, unlike SQL Server, which checks the credentials and switches to
    /// the requested database.
    /// </summary>
    private static void Login(TokenWriter w)
    {
        w.EnvChange(1, w.BVarChar("master"), w.BVarChar("master"));
        w.EnvChange(7, [5, .. TokenWriter.Collation], [0]);
        // The packet size is fixed at 4096 whatever the client asks for, unlike SQL Server, which
        // can agree on the size the client requests.
        w.EnvChange(4, w.BVarChar(PacketSize.ToString()), w.BVarChar(PacketSize.ToString()));
        var ack = new MemoryStream();
        ack.WriteByte(1);
        ack.Write([0x74, 0x00, 0x00, 0x04]);
        ack.Write(w.BVarChar("SQL Server stand-in"));
        ack.Write([16, 0, 0, 0]);
        w.Token(0xAD, ack.ToArray());
        w.Done(0xFD, 0, 0);
    }

    private static int SkipAllHeaders(byte[] m) => (int)BinaryPrimitives.ReadUInt32LittleEndian(m);

    private static void Batch(Session session, byte[] m, TokenWriter w)
    {
        var start = SkipAllHeaders(m);
        var sql = Encoding.Unicode.GetString(m, start, m.Length - start);
        WriteEvents(w, session.Run(sql, new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)), false, true);
    }

    private static void Transaction(Session session, byte[] m, TokenWriter w)
    {
        var r = new Reader(m, SkipAllHeaders(m));
        var request = r.UShort();
        // Only begin, commit and rollback requests are handled, and the isolation level and name
        // sent with a begin request are ignored; save and other requests give an error, unlike SQL
        // Server, which supports them.
        var error = request switch
        {
            5 => session.Begin(),
            7 => session.Commit(),
            8 => session.Rollback(),
            _ => $"Unsupported transaction request {request}"
        };
        if (error != null) { w.Error(error, 50000); w.Done(0xFD, 0x0002, 0); return; }
        WriteTran(w, session, request == 5 ? 8 : request == 7 ? 9 : 10);
        w.Done(0xFD, 0, 0);
    }

    private static void WriteTran(TokenWriter w, Session session, int type)
    {
        var descriptor = BitConverter.GetBytes(session.TransactionId);
        if (type == 8) w.EnvChange(8, [8, .. descriptor], [0]);
        else w.EnvChange((byte)type, [0], [8, .. descriptor]);
    }

    private static void Rpc(Session session, byte[] m, TokenWriter w)
    {
        var r = new Reader(m, SkipAllHeaders(m));
        while (r.Position < m.Length)
        {
            var nameLength = r.UShort();
            // Only procedure id 10, sp_executesql, is recognized by id; other ids such as
            // sp_prepexec become unknown here, unlike SQL Server, which runs them.
            var name = nameLength == 0xFFFF ? (r.UShort() == 10 ? "sp_executesql" : "unknown") : r.Chars(nameLength);
            r.UShort(); // option flags
            var parameters = new List<(string Name, object? Value)>();
            while (r.Position < m.Length && m[r.Position] != 0xFF && m[r.Position] != 0xFE)
            {
                var paramName = r.Chars(r.Byte());
                // The status flags are skipped, so output parameters get no value sent back,
                // unlike SQL Server, which returns them after the call.
                r.Byte(); // status flags
                parameters.Add((paramName, r.TypedValue()));
            }
            var more = r.Position < m.Length;
            if (more) r.Byte();
            IEnumerable<Event> events;
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var args = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                foreach (var p in parameters.Skip(2)) args[p.Name] = p.Value;
                events = session.Run(parameters[0].Value as string ?? "", args);
            }
            else events = session.RunProcedure(name, parameters);
            WriteEvents(w, events, true, !more);
        }
    }

    private static void WriteEvents(TokenWriter w, IEnumerable<Event> events, bool inProc, bool last)
    {
        byte done = inProc ? (byte)0xFF : (byte)0xFD;
        var failed = false;
        int? status = null;
        const ushort more = 0x0001; // a closing DONE or DONEPROC always follows
        foreach (var e in events)
        {
            switch (e)
            {
                case ResultSetEvent rs:
                    w.ColMetadata(rs);
                    foreach (var row in rs.Rows) w.Row(rs.Types, row);
                    w.Done(done, (ushort)(more | 0x0010), rs.Rows.Count, 0xC1);
                    break;
                case CountEvent c:
                    w.Done(done, (ushort)(more | (c.Count >= 0 ? 0x0010 : 0)), Math.Max(c.Count, 0), 0xC5);
                    break;
                case ErrorEvent error:
                    failed = true;
                    w.Error(error.Message, error.Number);
                    break;
                case ReturnStatusEvent s:
                    status = s.Status;
                    break;
                case TranEvent t:
                    WriteTran(w, t.Session, t.EnvType);
                    break;
            }
        }
        var final = (ushort)((last ? 0 : 0x0001) | (failed ? 0x0002 : 0));
        if (inProc)
        {
            w.Token(0x79, BitConverter.GetBytes(status ?? (failed ? -6 : 0)), false);
            w.Done(0xFE, final, 0);
        }
        else w.Done(0xFD, final, 0);
    }

    private sealed class Reader(byte[] data, int position)
    {
        public int Position = position;
        public byte Byte() => data[Position++];
        public ushort UShort() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Position)); Position += 2; return v; }
        public byte[] Bytes(int n) { var v = data.AsSpan(Position, n).ToArray(); Position += n; return v; }
        public string Chars(int n) => Encoding.Unicode.GetString(Bytes(n * 2));

        private byte[]? Plp()
        {
            var total = BinaryPrimitives.ReadUInt64LittleEndian(Bytes(8));
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                var chunk = (int)BinaryPrimitives.ReadUInt32LittleEndian(Bytes(4));
                if (chunk == 0) return ms.ToArray();
                ms.Write(Bytes(chunk));
            }
        }

        public object? TypedValue()
        {
            var type = Byte();
            switch (type)
            {
                case 0x30: return (long)Byte();
                case 0x34: return (long)BitConverter.ToInt16(Bytes(2));
                case 0x38: return (long)BitConverter.ToInt32(Bytes(4));
                case 0x7F: return BitConverter.ToInt64(Bytes(8));
                case 0x32: return Byte() != 0;
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                {
                    Byte();
                    var len = Byte();
                    if (len == 0) return null;
                    var b = Bytes(len);
                    return type switch
                    {
                        0x26 => len switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) },
                        0x68 => b[0] != 0,
                        0x6D => len == 4 ? BitConverter.ToSingle(b) : BitConverter.ToDouble(b),
                        0x6E => (len == 4 ? BitConverter.ToInt32(b) : ((long)BitConverter.ToInt32(b) << 32) | BitConverter.ToUInt32(b, 4)) / 10000m,
                        0x6F => len == 4
                            ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b)).AddMinutes(BitConverter.ToUInt16(b, 2))
                            : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b)).AddMilliseconds(BitConverter.ToUInt32(b, 4) * 10 / 3.0),
                        _ => new Guid(b)
                    };
                }
                case 0x6A: case 0x6C:
                {
                    Byte(); Byte();
                    var scale = Byte();
                    var len = Byte();
                    if (len == 0) return null;
                    var sign = Byte();
                    var mag = Bytes(len - 1);
                    var value = (decimal)new System.Numerics.BigInteger(mag, isUnsigned: true) / (decimal)Math.Pow(10, scale);
                    return sign == 1 ? value : -value;
                }
                case 0x28:
                {
                    var len = Byte();
                    return len == 0 ? null : DateTime.MinValue.AddDays(Date(Bytes(3)));
                }
                case 0x29: case 0x2A: case 0x2B:
                {
                    var scale = Byte();
                    var len = Byte();
                    if (len == 0) return null;
                    var b = Bytes(len);
                    // For datetimeoffset the two offset bytes are left out of the time and never
                    // read, and a DateTime without offset is returned, unlike SQL Server, which
                    // keeps the offset.
                    var timeLen = type == 0x29 ? len : len - 3 - (type == 0x2B ? 2 : 0);
                    var ticks = (long)(Long(b.AsSpan(0, timeLen)) * Math.Pow(10, 7 - scale));
                    if (type == 0x29) return new TimeSpan(ticks);
                    var dt = DateTime.MinValue.AddDays(Date(b.AsSpan(timeLen, 3))).AddTicks(ticks);
                    return dt; // datetimeoffset values are UTC on the wire
                }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD:
                {
                    var max = UShort();
                    var text = type is 0xA7 or 0xAF or 0xE7 or 0xEF;
                    if (text) Bytes(5);
                    byte[]? b;
                    if (max == 0xFFFF) b = Plp();
                    else { var len = UShort(); b = len == 0xFFFF ? null : Bytes(len); }
                    if (b == null) return null;
                    if (!text) return b;
                    // Non-Unicode text is decoded as Latin-1 whatever collation the client sent,
                    // unlike SQL Server, which uses the collation's code page.
                    return type is 0xE7 or 0xEF ? Encoding.Unicode.GetString(b) : Encoding.Latin1.GetString(b);
                }
                default: throw new NotSupportedException($"Unsupported parameter type 0x{type:X2}");
            }
        }

        private static int Date(ReadOnlySpan<byte> b) => b[0] | b[1] << 8 | b[2] << 16;
        private static long Long(ReadOnlySpan<byte> b) { long v = 0; for (var i = b.Length - 1; i >= 0; i--) v = v << 8 | b[i]; return v; }
    }
}

public sealed class TokenWriter
{
    private readonly MemoryStream _ms = new();
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public byte[] ToArray() => _ms.ToArray();

    public byte[] BVarChar(string s) => [(byte)s.Length, .. Encoding.Unicode.GetBytes(s)];

    public void Token(byte token, byte[] body, bool withLength = true)
    {
        _ms.WriteByte(token);
        if (withLength) _ms.Write(BitConverter.GetBytes((ushort)body.Length));
        _ms.Write(body);
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue) => Token(0xE3, [type, .. newValue, .. oldValue]);

    /// <summary>curCmd tells SqlClient whether the count is of selected rows (0xC1) or of changed ones.</summary>
    public void Done(byte token, ushort status, long count, ushort curCmd = 0)
    {
        _ms.WriteByte(token);
        _ms.Write(BitConverter.GetBytes(status));
        _ms.Write(BitConverter.GetBytes(curCmd));
        _ms.Write(BitConverter.GetBytes(count));
    }

    public void Error(string message, int number)
    {
        var body = new MemoryStream();
        body.Write(BitConverter.GetBytes(number));
        body.WriteByte(1);
        body.WriteByte(16);
        body.Write(BitConverter.GetBytes((ushort)message.Length));
        body.Write(Encoding.Unicode.GetBytes(message));
        body.Write(BVarChar("standin"));
        body.Write(BVarChar(""));
        body.Write(BitConverter.GetBytes(1));
        Token(0xAA, body.ToArray());
    }

    public void ColMetadata(ResultSetEvent rs)
    {
        _ms.WriteByte(0x81);
        _ms.Write(BitConverter.GetBytes((ushort)rs.Names.Length));
        for (var i = 0; i < rs.Names.Length; i++)
        {
            _ms.Write(BitConverter.GetBytes(0));
            // Every column is flagged nullable, and text and binary columns are declared as
            // NVARCHAR(MAX) and VARBINARY(MAX), unlike SQL Server, which reports each column's
            // real nullability and type.
            _ms.Write(BitConverter.GetBytes((ushort)0x0001));
            switch (rs.Types[i])
            {
                case ColType.Int: _ms.Write([0x26, 4]); break;
                case ColType.BigInt: _ms.Write([0x26, 8]); break;
                case ColType.Bit: _ms.Write([0x68, 1]); break;
                case ColType.Float: _ms.Write([0x6D, 8]); break;
                case ColType.DateTime2: _ms.Write([0x2A, 7]); break;
                case ColType.VarBinary: _ms.Write([0xA5, 0xFF, 0xFF]); break;
                default: _ms.Write([0xE7, 0xFF, 0xFF, .. Collation]); break;
            }
            _ms.Write(BVarChar(rs.Names[i]));
        }
    }

    public void Row(ColType[] types, object?[] row)
    {
        _ms.WriteByte(0xD1);
        for (var i = 0; i < types.Length; i++)
        {
            var v = row[i];
            switch (types[i])
            {
                case ColType.Int: Fixed(v == null ? null : BitConverter.GetBytes(Convert.ToInt32(v))); break;
                case ColType.BigInt: Fixed(v == null ? null : BitConverter.GetBytes(Convert.ToInt64(v))); break;
                case ColType.Bit: Fixed(v == null ? null : [(byte)(Convert.ToInt64(v) != 0 ? 1 : 0)]); break;
                case ColType.Float: Fixed(v == null ? null : BitConverter.GetBytes(Convert.ToDouble(v))); break;
                case ColType.DateTime2:
                {
                    if (v is not DateTime dt) { Fixed(null); break; }
                    var b = new byte[8];
                    var time = dt.TimeOfDay.Ticks;
                    for (var k = 0; k < 5; k++) b[k] = (byte)(time >> (8 * k));
                    var days = (int)(dt.Date - DateTime.MinValue).TotalDays;
                    b[5] = (byte)days; b[6] = (byte)(days >> 8); b[7] = (byte)(days >> 16);
                    Fixed(b);
                    break;
                }
                case ColType.VarBinary: Plp(v as byte[]); break;
                default: Plp(v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!)); break;
            }
        }
    }

    private void Fixed(byte[]? b)
    {
        if (b == null) { _ms.WriteByte(0); return; }
        _ms.WriteByte((byte)b.Length);
        _ms.Write(b);
    }

    private void Plp(byte[]? b)
    {
        if (b == null) { _ms.Write(BitConverter.GetBytes(ulong.MaxValue)); return; }
        _ms.Write(BitConverter.GetBytes((ulong)b.Length));
        if (b.Length > 0) { _ms.Write(BitConverter.GetBytes(b.Length)); _ms.Write(b); }
        _ms.Write(BitConverter.GetBytes(0));
    }
}
