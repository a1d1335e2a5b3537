// Stand-in for the ERP's SQL Server (TDS endpoint over PostgreSQL; tests and local runs only):
// TDS 7.4 wire primitives after MS-TDS: packets, token output, column types and RPC parameter values.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace ErpSqlServer;

/// <summary>A TDS message as received: packet type and the joined payload.</summary>
sealed record TdsMessage(byte Type, byte[] Data);

/// <summary>Reads whole messages (packets joined until EOM) and writes token streams split at the packet size.</summary>
sealed class TdsConnection(NetworkStream stream)
{
    public int PacketSize = 4096;
    readonly MemoryStream _out = new();
    byte _packetId;
    int _partial;

    public async Task<TdsMessage?> ReadMessageAsync()
    {
        // Header: type, status (0x01 EOM; reset-connection bits 0x08/0x10 are accepted and ignored), length (BE).
        var header = new byte[8];
        var data = new MemoryStream();
        while (true)
        {
            if (!await ReadExactAsync(header)) return null;
            int length = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2));
            if (length < 8) throw new InvalidDataException("bad TDS packet length");
            var body = new byte[length - 8];
            if (!await ReadExactAsync(body)) return null;
            data.Write(body);
            if ((header[1] & 0x01) != 0) return new TdsMessage(header[0], data.ToArray());
        }
    }

    async Task<bool> ReadExactAsync(byte[] buffer)
    {
        try { await stream.ReadExactlyAsync(buffer); return true; }
        catch (EndOfStreamException) { return false; }
    }

    // ---- token output: buffered, sent as packets of PacketSize (the last one flagged EOM) ----
    public void U8(int v) => _out.WriteByte((byte)v);
    public void U16(int v) { Span<byte> b = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(b, (ushort)v); _out.Write(b); }
    public void I32(int v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(b, v); _out.Write(b); }
    public void U32(uint v) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteUInt32LittleEndian(b, v); _out.Write(b); }
    public void I64(long v) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(b, v); _out.Write(b); }
    public void Raw(ReadOnlySpan<byte> b) => _out.Write(b);
    public void BVarChar(string s) { U8(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }
    public void UsVarChar(string s) { U16(s.Length); Raw(Encoding.Unicode.GetBytes(s)); }

    /// <summary>Sends the full packets buffered so far (keeps the rest); with endOfMessage also the rest, flagged EOM.</summary>
    public async Task FlushAsync(bool endOfMessage)
    {
        var buffered = _out.GetBuffer();
        int total = (int)_out.Length, chunk = PacketSize - 8, pos = 0;
        while (true)
        {
            int remaining = total - pos;
            bool last = remaining <= chunk;
            if (last && !endOfMessage) break;
            int n = Math.Min(chunk, remaining);
            var packet = new byte[n + 8];
            packet[0] = 0x04; // tabular result
            packet[1] = (byte)(last ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), (ushort)(n + 8));
            // Bytes 4 and 5 (the SPID) and byte 7 (the window) stay zero in every packet, whereas
            // SQL Server puts its session id in bytes 4 and 5.
            packet[6] = ++_packetId;
            Array.Copy(buffered, pos, packet, 8, n);
            await stream.WriteAsync(packet);
            pos += n;
            if (last) break;
        }
        var rest = buffered.AsSpan(pos, total - pos).ToArray();
        _out.SetLength(0);
        _out.Write(rest);
        _partial = rest.Length; // flushes happen between tokens, so this is the unsent end of a token already begun
        if (endOfMessage) { _packetId = 0; await stream.FlushAsync(); }
    }

    public Task MaybeFlushAsync() => _out.Length > PacketSize * 4 ? FlushAsync(false) : Task.CompletedTask;

    /// <summary>Forgets the tokens not yet begun on the wire (when an attention or a failure cuts a response short).</summary>
    public void DropUnsent() => _out.SetLength(_partial);

    // ---- tokens ----
    public const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttn = 0x20;
    public const byte TokDone = 0xFD, TokDoneProc = 0xFE, TokDoneInProc = 0xFF;

    public void Done(byte token, int status, int curCmd, long rows)
    {
        U8(token); U16(status); U16(curCmd); I64(rows);
    }

    public void Error(int number, byte @class, string message, string server, string proc = "")
    {
        U8(0xAA);
        U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + proc.Length * 2 + 4);
        // The state byte and the trailing line number are fixed at 1 for every error, whereas SQL
        // Server reports the actual state and the line within the batch.
        I32(number); U8(1); U8(@class);
        UsVarChar(message); BVarChar(server); BVarChar(proc); I32(1);
    }

    public void EnvChange(byte type, string newValue, string oldValue)
    {
        U8(0xE3); U16(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2);
        U8(type); BVarChar(newValue); BVarChar(oldValue);
    }

    public void ColMetadata(IReadOnlyList<TdsColumn> cols)
    {
        U8(0x81); U16(cols.Count);
        foreach (var c in cols)
        {
            // Every column is announced as nullable with user type 0, whatever the source column,
            // whereas SQL Server sets the nullable flag from the column's definition.
            U32(0); U16(0x0001); // user type; flags: nullable
            U8(c.Type);
            switch (c.Type)
            {
                // Non-PLP character and binary columns always announce a maximum of 8000 bytes,
                // and character columns one fixed collation, whereas SQL Server announces each
                // column's declared length and collation.
                case TdsType.NVarChar: U16(c.Plp ? 0xFFFF : 8000); Raw(TdsType.Collation); break;
                case TdsType.VarBinary: U16(c.Plp ? 0xFFFF : 8000); break;
                case TdsType.DecimalN: U8(c.Length); U8(c.Precision); U8(c.Scale); break;
                case TdsType.DateN: break;
                // Every datetime2 column is announced with scale 7, whereas SQL Server uses the
                // column's declared scale.
                case TdsType.DateTime2N: U8(7); break;
                default: U8(c.Length); break;
            }
            BVarChar(c.Name);
        }
    }

    public void Row(IReadOnlyList<TdsColumn> cols, object?[] values)
    {
        U8(0xD1);
        for (int i = 0; i < cols.Count; i++) Value(cols[i], values[i]);
    }

    void Value(TdsColumn c, object? v)
    {
        switch (c.Type)
        {
            case TdsType.NVarChar:
            case TdsType.VarBinary:
                var bytes = v switch { null => null, byte[] b => b, _ => Encoding.Unicode.GetBytes(TdsType.AsText(v)) };
                if (!c.Plp) { if (bytes is null) U16(0xFFFF); else { U16(bytes.Length); Raw(bytes); } break; }
                if (bytes is null) { I64(-1); break; }
                I64(bytes.Length);
                if (bytes.Length > 0) { U32((uint)bytes.Length); Raw(bytes); }
                U32(0);
                break;
            case var _ when v is null: U8(0); break;
            case TdsType.IntN:
                U8(c.Length);
                var n = Convert.ToInt64(v);
                if (c.Length == 2) U16((short)n); else if (c.Length == 4) I32((int)n); else I64(n);
                break;
            case TdsType.BitN: U8(1); U8((bool)v ? 1 : 0); break;
            case TdsType.FltN:
                U8(c.Length);
                if (c.Length == 4) U32(BitConverter.SingleToUInt32Bits(Convert.ToSingle(v)));
                else I64(BitConverter.DoubleToInt64Bits(Convert.ToDouble(v)));
                break;
            case TdsType.DecimalN:
                var d = Math.Round((decimal)v, c.Scale, MidpointRounding.AwayFromZero);
                var mantissa = BigInteger.Abs(TdsType.Unscaled(d) * BigInteger.Pow(10, c.Scale - d.Scale));
                var buf = new byte[c.Length - 1];
                mantissa.TryWriteBytes(buf, out _, isUnsigned: true);
                U8(c.Length); U8(d < 0 ? 0 : 1); Raw(buf);
                break;
            case TdsType.DateN:
                U8(3); Days3(TdsType.AsDate(v));
                break;
            case TdsType.DateTimeN:
                var t = (DateTime)v;
                long ticks300 = (long)Math.Round(t.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond);
                int days = (t.Date - new DateTime(1900, 1, 1)).Days;
                if (ticks300 >= 300L * 86400) { days++; ticks300 = 0; }
                U8(8); I32(days); U32((uint)ticks300);
                break;
            case TdsType.DateTime2N:
                var dt = v is DateTimeOffset o ? o.UtcDateTime : (DateTime)v;
                U8(8);
                long tod = dt.TimeOfDay.Ticks; // 100 ns units, scale 7: five bytes
                U32((uint)tod); U8((byte)(tod >> 32));
                Days3(DateOnly.FromDateTime(dt));
                break;
        }
    }

    void Days3(DateOnly date)
    {
        int days = date.DayNumber; // days since 0001-01-01
        U8(days & 0xFF); U8((days >> 8) & 0xFF); U8((days >> 16) & 0xFF);
    }
}

/// <summary>One result column as announced in COLMETADATA.</summary>
sealed record TdsColumn(string Name, byte Type, byte Length = 0, byte Precision = 0, byte Scale = 0, bool Plp = false);

static class TdsType
{
    public const byte IntN = 0x26, BitN = 0x68, FltN = 0x6D, DecimalN = 0x6A, NumericN = 0x6C, DateTimeN = 0x6F,
        DateN = 0x28, TimeN = 0x29, DateTime2N = 0x2A, DateTimeOffsetN = 0x2B, GuidN = 0x24, NVarChar = 0xE7,
        NChar = 0xEF, VarChar = 0xA7, Char = 0xAF, VarBinary = 0xA5, Binary = 0xAD, NText = 0x63, Text = 0x23, Image = 0x22;

    /// <summary>SQL_Latin1_General_CP1_CI_AS (LCID 0x0409, sort id 52).</summary>
    public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];

    public static byte DecimalLength(int precision) => precision <= 9 ? (byte)5 : precision <= 19 ? (byte)9 : precision <= 28 ? (byte)13 : (byte)17;

    public static BigInteger Unscaled(decimal d)
    {
        Span<int> bits = stackalloc int[4];
        decimal.GetBits(d, bits);
        var magnitude = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
        return d < 0 ? -magnitude : magnitude;
    }

    public static DateOnly AsDate(object v) => v is DateOnly d ? d : DateOnly.FromDateTime((DateTime)v);

    public static string AsText(object v) => v switch
    {
        string s => s,
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => v.ToString() ?? "",
    };
}

/// <summary>Cursor over a received payload (RPC parameters, LOGIN7 fields).</summary>
sealed class TdsReader(byte[] data, int pos = 0)
{
    public int Pos = pos;
    public bool AtEnd => Pos >= data.Length;
    public byte Peek() => data[Pos];
    public byte U8() => data[Pos++];
    public ushort U16() { var v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Pos)); Pos += 2; return v; }
    public uint U32() { var v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Pos)); Pos += 4; return v; }
    public ulong U64() { var v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(Pos)); Pos += 8; return v; }
    public byte[] Bytes(int n) { var b = data.AsSpan(Pos, n).ToArray(); Pos += n; return b; }
    public string Ucs2(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));
    public string BVarChar() => Ucs2(U8());

    /// <summary>Skips the ALL_HEADERS block that starts SQL batch and RPC payloads.</summary>
    public void SkipAllHeaders()
    {
        // The headers, including the transaction descriptor, are skipped without being read,
        // whereas SQL Server reads and uses them.
        if (data.Length >= 4 && BinaryPrimitives.ReadUInt32LittleEndian(data) is var total && total >= 4 && total <= data.Length) Pos = (int)total;
    }

    static ulong LittleEndian(byte[] b) { ulong v = 0; for (int i = b.Length - 1; i >= 0; i--) v = (v << 8) | b[i]; return v; }

    /// <summary>Reads one RPC parameter's TYPE_INFO and value; returns the CLR value (null for NULL) and its kind.</summary>
    public (object? Value, byte Type) TypedValue()
    {
        byte type = U8();
        switch (type)
        {
            case TdsType.NVarChar or TdsType.NChar or TdsType.VarChar or TdsType.Char or TdsType.VarBinary or TdsType.Binary
                or TdsType.NText or TdsType.Text or TdsType.Image:
                bool isLong = type is TdsType.NText or TdsType.Text or TdsType.Image; // SqlClient's long @stmt is NTEXT
                uint maxLen = isLong ? U32() : U16();
                bool isChar = type is not (TdsType.VarBinary or TdsType.Binary or TdsType.Image);
                // The collation is skipped and single-byte text is always decoded as Latin-1,
                // whereas SQL Server decodes it with the code page of the collation that was sent.
                if (isChar) Pos += 5; // collation
                byte[]? raw;
                if (isLong) { uint len = U32(); raw = len == uint.MaxValue ? null : Bytes((int)len); }
                else if (maxLen == 0xFFFF) raw = Plp();
                else { int len = U16(); raw = len == 0xFFFF ? null : Bytes(len); }
                if (raw is null) return (null, type);
                if (!isChar) return (raw, type);
                return (type is TdsType.NVarChar or TdsType.NChar or TdsType.NText ? Encoding.Unicode.GetString(raw) : Encoding.Latin1.GetString(raw), type);
            case TdsType.DecimalN or TdsType.NumericN:
            {
                U8(); U8(); byte scale = U8();
                int len = U8();
                if (len == 0) return (null, type);
                bool positive = U8() == 1;
                var magnitude = new BigInteger(Bytes(len - 1), isUnsigned: true);
                var value = (decimal)magnitude / (decimal)BigInteger.Pow(10, scale);
                return (positive ? value : -value, type);
            }
            case TdsType.DateN or TdsType.TimeN or TdsType.DateTime2N or TdsType.DateTimeOffsetN:
            {
                byte scale = type == TdsType.DateN ? (byte)0 : U8();
                int len = U8();
                if (len == 0) return (null, type);
                long ticks = 0;
                if (type != TdsType.DateN)
                {
                    int timeLen = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
                    ticks = (long)LittleEndian(Bytes(timeLen)) * (long)Math.Pow(10, 7 - scale);
                }
                if (type == TdsType.TimeN) return (new TimeSpan(ticks), type);
                var date = DateOnly.FromDayNumber((int)LittleEndian(Bytes(3)));
                if (type == TdsType.DateN) return (date, type);
                var dt = date.ToDateTime(TimeOnly.MinValue).AddTicks(ticks);
                if (type == TdsType.DateTime2N) return (dt, type);
                short offset = (short)U16();
                return (new DateTimeOffset(dt, TimeSpan.Zero).ToOffset(TimeSpan.FromMinutes(offset)), type);
            }
            case TdsType.IntN or TdsType.BitN or TdsType.FltN or TdsType.DateTimeN or TdsType.GuidN:
            {
                U8(); // max length
                int len = U8();
                if (len == 0) return (null, type);
                var b = Bytes(len);
                object v = (type, len) switch
                {
                    (TdsType.IntN, 1) => b[0],
                    (TdsType.IntN, 2) => BinaryPrimitives.ReadInt16LittleEndian(b),
                    (TdsType.IntN, 4) => BinaryPrimitives.ReadInt32LittleEndian(b),
                    (TdsType.IntN, _) => BinaryPrimitives.ReadInt64LittleEndian(b),
                    (TdsType.BitN, _) => b[0] != 0,
                    (TdsType.FltN, 4) => BinaryPrimitives.ReadSingleLittleEndian(b),
                    (TdsType.FltN, _) => BinaryPrimitives.ReadDoubleLittleEndian(b),
                    (TdsType.GuidN, _) => new Guid(b),
                    (_, 4) => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(b))
                        .AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(2))),
                    _ => new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadInt32LittleEndian(b))
                        .AddTicks((long)Math.Round(BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(4)) * (TimeSpan.TicksPerSecond / 300.0))),
                };
                return (v, type);
            }
            default:
                // Other type codes, such as MONEYN or the fixed-length integer types, throw here,
                // whereas SQL Server accepts them as RPC parameters.
                throw new NotSupportedException($"RPC parameter type 0x{type:X2} is not supported by the stand-in");
        }
    }

    /// <summary>Reads a PLP value (total length, chunks, zero terminator); null for PLP_NULL.</summary>
    byte[]? Plp()
    {
        if (U64() == ulong.MaxValue) return null;
        var ms = new MemoryStream();
        for (uint chunk; (chunk = U32()) != 0;) ms.Write(Bytes((int)chunk));
        return ms.ToArray();
    }
}
