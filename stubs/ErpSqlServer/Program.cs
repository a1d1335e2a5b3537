// Stand-in for the ERP's SQL Server (TDS endpoint over PostgreSQL; tests and local runs only):
// accepts Microsoft.Data.SqlClient connections (TDS 7.4, no TLS) on 127.0.0.1 and runs each request, translated
// by TSqlTranslator, on PostgreSQL through Npgsql with the login's own user name and password.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Npgsql;
using NpgsqlTypes;

namespace ErpSqlServer;

public static class Program
{
    public static async Task Main()
    {
        int port = int.TryParse(Environment.GetEnvironmentVariable("ERP_TDS_PORT"), out var p) ? p : 14330;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"ErpSqlServer: TDS listening on 127.0.0.1:{port}");
        for (int id = 1; ; id++)
        {
            var client = await listener.AcceptTcpClientAsync();
            var session = new Session(client, id);
            _ = Task.Run(session.RunAsync);
        }
    }
}

/// <summary>One TDS connection: login, then SQL batches and RPCs run on its own Npgsql connection.</summary>
sealed class Session(TcpClient client, int id)
{
    const string ServerName = "ErpSqlServer";
    const byte PktSqlBatch = 0x01, PktRpc = 0x03, PktAttention = 0x06, PktLogin7 = 0x10, PktPrelogin = 0x12;

    readonly TdsConnection _tds = new(client.GetStream());
    readonly Channel<TdsMessage> _inbox = Channel.CreateUnbounded<TdsMessage>();
    readonly object _gate = new();
    NpgsqlConnection? _pg;
    NpgsqlCommand? _running;
    bool _attention; // an attention arrived and has not been acknowledged yet
    string _user = "";

    static void Log(string text) => Console.WriteLine(text);

    public async Task RunAsync()
    {
        try
        {
            client.NoDelay = true;
            if (!await LoginAsync()) return;
            _ = Task.Run(ReceiveAsync);
            // Only this loop writes to the socket; the receive loop just flags attentions and queues the rest.
            await foreach (var msg in _inbox.Reader.ReadAllAsync())
            {
                if (msg.Type == PktAttention) { if (TakeAttention()) await SendAttentionAckAsync(); }
                else await HandleRequestAsync(msg);
                if (_pg!.State != System.Data.ConnectionState.Open) break; // PostgreSQL went away: drop the client too
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        catch (Exception e) { Log($"[{id}] connection dropped: {e.GetType().Name}: {e.Message}"); }
        finally
        {
            if (_pg is not null) await _pg.DisposeAsync();
            client.Dispose();
        }
    }

    async Task ReceiveAsync()
    {
        try
        {
            while (await _tds.ReadMessageAsync() is { } msg)
            {
                if (msg.Type == PktAttention)
                {
                    NpgsqlCommand? running;
                    lock (_gate) { _attention = true; running = _running; }
                    try { running?.Cancel(); } catch (Exception) { /* the command already ended */ }
                }
                _inbox.Writer.TryWrite(msg);
            }
        }
        catch (Exception) { /* connection closed or garbled: end the session */ }
        finally { _inbox.Writer.TryComplete(); }
    }

    bool TakeAttention() { lock (_gate) { var a = _attention; _attention = false; return a; } }
    bool AttentionPending { get { lock (_gate) return _attention; } }

    async Task SendAttentionAckAsync()
    {
        _tds.DropUnsent();
        _tds.Done(TdsConnection.TokDone, TdsConnection.DoneAttn, 0, 0);
        await _tds.FlushAsync(true);
    }

    // ---------------------------------------------------------------- login

    async Task<bool> LoginAsync()
    {
        var msg = await _tds.ReadMessageAsync();
        if (msg?.Type == PktPrelogin)
        {
            await SendPreloginAsync();
            msg = await _tds.ReadMessageAsync();
        }
        if (msg?.Type != PktLogin7) return false;

        var d = msg.Data;
        string Field(int at) => Encoding.Unicode.GetString(d, BitConverter.ToUInt16(d, at), BitConverter.ToUInt16(d, at + 2) * 2);
        int packetSize = (int)BitConverter.ToUInt32(d, 8);
        _user = Field(40);
        var pwd = new byte[BitConverter.ToUInt16(d, 46) * 2];
        for (int i = 0, at = BitConverter.ToUInt16(d, 44); i < pwd.Length; i++)
        {
            int b = d[at + i] ^ 0xA5; // the client swapped the nibbles and XORed with 0xA5
            pwd[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
        }
        string database = Field(68);

        var csb = new NpgsqlConnectionStringBuilder
        {
            Host = Environment.GetEnvironmentVariable("ERP_PG_HOST") ?? "127.0.0.1",
            Port = int.TryParse(Environment.GetEnvironmentVariable("ERP_PG_PORT"), out var pgPort) ? pgPort : 5432,
            Username = _user,
            Password = Encoding.Unicode.GetString(pwd),
            Database = database.Length > 0 ? database : null,
            Pooling = false, // every TDS login must really authenticate (a changed password takes effect at once)
            CommandTimeout = 0, // SqlClient times out on its own and sends an attention
            ApplicationName = "ErpSqlServer",
        };
        try
        {
            _pg = new NpgsqlConnection(csb.ConnectionString);
            await _pg.OpenAsync();
        }
        catch (Exception e)
        {
            var (number, cls, text) = e is PostgresException pe ? pe.SqlState switch
            {
                "28P01" or "28000" => (18456, (byte)14, $"Login failed for user '{_user}'."),
                "3D000" or "42501" => (4060, (byte)11, $"Cannot open database \"{database}\" requested by the login. The login failed."),
                _ => (18456, (byte)14, $"Login failed for user '{_user}'. {pe.MessageText}"),
            } : (18456, (byte)14, $"Login failed for user '{_user}'. {e.Message}");
            Log($"[{id}] login failed for {_user} on {database}: {e.Message}");
            _tds.Error(number, cls, text, ServerName);
            _tds.Done(TdsConnection.TokDone, TdsConnection.DoneError, 0, 0);
            await _tds.FlushAsync(true);
            return false;
        }

        database = _pg.Database;
        _tds.EnvChange(1, database, "master");
        _tds.U8(0xE3); _tds.U16(1 + 1 + 5 + 1); _tds.U8(7); _tds.U8(5); _tds.Raw(TdsType.Collation); _tds.U8(0);
        _tds.EnvChange(2, "us_english", "");
        const string prog = "Microsoft SQL Server";
        _tds.U8(0xAD); _tds.U16(1 + 4 + 1 + prog.Length * 2 + 4);
        _tds.U8(1); _tds.Raw([0x74, 0x00, 0x00, 0x04]); _tds.BVarChar(prog); _tds.Raw([16, 0, 0x03, 0xE8]);
        packetSize = packetSize == 0 ? 4096 : Math.Clamp(packetSize, 512, 32767);
        _tds.EnvChange(4, packetSize.ToString(), _tds.PacketSize.ToString());
        _tds.Done(TdsConnection.TokDone, 0, 0, 0);
        await _tds.FlushAsync(true);
        _tds.PacketSize = packetSize;
        Log($"[{id}] login {_user} on {database}");
        return true;
    }

    async Task SendPreloginAsync()
    {
        // VERSION 16.0.1000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT = 0, THREADID (empty), MARS off, terminator.
        (byte Token, byte[] Data)[] options =
            [(0x00, [16, 0, 0x03, 0xE8, 0, 0]), (0x01, [0x02]), (0x02, [0x00]), (0x03, []), (0x04, [0x00])];
        int offset = options.Length * 5 + 1;
        foreach (var (token, data) in options)
        {
            _tds.U8(token); _tds.Raw([(byte)(offset >> 8), (byte)offset, (byte)(data.Length >> 8), (byte)data.Length]);
            offset += data.Length;
        }
        _tds.U8(0xFF);
        foreach (var (_, data) in options) _tds.Raw(data);
        await _tds.FlushAsync(true);
    }

    // ---------------------------------------------------------------- requests

    async Task HandleRequestAsync(TdsMessage msg)
    {
        if (!AttentionPending)
        {
            try
            {
                if (msg.Type == PktSqlBatch)
                {
                    var r = new TdsReader(msg.Data);
                    r.SkipAllHeaders();
                    var text = Encoding.Unicode.GetString(msg.Data, r.Pos, msg.Data.Length - r.Pos);
                    await ExecuteAsync(text, TSqlTranslator.Translate(text), [], rpc: false, more: false);
                }
                else if (msg.Type == PktRpc) await RpcAsync(msg.Data);
                else FailRequest(false, false, $"TDS packet type 0x{msg.Type:X2} is not supported by the stand-in");
            }
            catch (Exception e) when (e is not (IOException or SocketException))
            {
                // An RPC the stand-in cannot decode, a translator failure, or a broken PostgreSQL connection.
                _tds.DropUnsent();
                FailRequest(msg.Type == PktRpc, false, $"{e.GetType().Name}: {e.Message}");
            }
        }
        if (TakeAttention()) await SendAttentionAckAsync();
        else await _tds.FlushAsync(true);
    }

    void FailRequest(bool rpc, bool more, string message, int number = 50000, string proc = "")
    {
        Log($"[{id}] error {number}: {message}");
        _tds.Error(number, 16, message, ServerName, proc);
        _tds.Done(rpc ? TdsConnection.TokDoneProc : TdsConnection.TokDone, TdsConnection.DoneError | (more ? TdsConnection.DoneMore : 0), 0, 0);
    }

    async Task RpcAsync(byte[] data)
    {
        var r = new TdsReader(data);
        r.SkipAllHeaders();
        while (!r.AtEnd)
        {
            int nameLength = r.U16();
            string? name = nameLength == 0xFFFF ? null : r.Ucs2(nameLength);
            int procId = name is null ? r.U16() : 0;
            r.U16(); // option flags
            var args = new List<(string Name, object? Value, byte Type)>();
            while (!r.AtEnd && r.Peek() is not (0xFF or 0xFE))
            {
                string argName = r.BVarChar();
                r.U8(); // status flags (output parameters get no value back)
                var (value, type) = r.TypedValue();
                args.Add((argName, value, type));
            }
            if (!r.AtEnd) r.U8(); // separator before the next RPC of the same request
            bool more = !r.AtEnd;

            if (procId == 10 || string.Equals(name, "sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var statement = args.Count > 0 ? args[0].Value as string ?? "" : "";
                var parameters = args.Skip(2).Select(a => ToNpgsql(a.Name, a.Value, a.Type)).ToList();
                await ExecuteAsync(statement, TSqlTranslator.Translate(statement), parameters, rpc: true, more);
            }
            else if (name is not null)
            {
                var named = args.Where(a => a.Name.Length > 1).ToList();
                var list = string.Join(", ", named.Select(a => $"\"{a.Name.TrimStart('@')}\" => @{a.Name.TrimStart('@')}"));
                var sql = $"SELECT * FROM {TSqlTranslator.Translate(name)}({list})";
                await ExecuteAsync("", sql, named.Select(a => ToNpgsql(a.Name, a.Value, a.Type)).ToList(), rpc: true, more, name);
            }
            else FailRequest(true, more, $"RPC procedure id {procId} is not supported by the stand-in");
        }
    }

    /// <summary>An RPC argument as an Npgsql parameter: strings untyped (PostgreSQL infers them), others typed.</summary>
    static NpgsqlParameter ToNpgsql(string name, object? value, byte tdsType)
    {
        var p = new NpgsqlParameter { ParameterName = name.TrimStart('@') };
        (p.NpgsqlDbType, p.Value) = value switch
        {
            string s => (NpgsqlDbType.Unknown, s),
            byte b => (NpgsqlDbType.Smallint, (short)b),
            short s => (NpgsqlDbType.Smallint, s),
            int i => (NpgsqlDbType.Integer, i),
            long l => (NpgsqlDbType.Bigint, l),
            decimal m => (NpgsqlDbType.Numeric, m),
            bool b => (NpgsqlDbType.Boolean, b),
            double f => (NpgsqlDbType.Double, f),
            float f => (NpgsqlDbType.Real, f),
            DateTime t => (NpgsqlDbType.Timestamp, DateTime.SpecifyKind(t, DateTimeKind.Unspecified)),
            DateTimeOffset o => (NpgsqlDbType.TimestampTz, o.ToUniversalTime()),
            DateOnly d => (NpgsqlDbType.Date, d),
            TimeSpan t => (NpgsqlDbType.Time, t),
            Guid g => (NpgsqlDbType.Uuid, g),
            byte[] b => (NpgsqlDbType.Bytea, b),
            null => (tdsType switch
            {
                TdsType.IntN => NpgsqlDbType.Integer,
                TdsType.BitN => NpgsqlDbType.Boolean,
                TdsType.FltN => NpgsqlDbType.Double,
                TdsType.DecimalN or TdsType.NumericN => NpgsqlDbType.Numeric,
                TdsType.DateTimeN or TdsType.DateTime2N => NpgsqlDbType.Timestamp,
                TdsType.DateTimeOffsetN => NpgsqlDbType.TimestampTz,
                TdsType.DateN => NpgsqlDbType.Date,
                TdsType.TimeN => NpgsqlDbType.Time,
                TdsType.GuidN => NpgsqlDbType.Uuid,
                TdsType.VarBinary or TdsType.Binary or TdsType.Image => NpgsqlDbType.Bytea,
                _ => NpgsqlDbType.Unknown,
            }, (object)DBNull.Value),
            _ => throw new NotSupportedException($"parameter {name} has an unsupported value"),
        };
        return p;
    }

    /// <summary>
    /// Runs one request on PostgreSQL and writes its result sets, each followed by DONE (batch) or DONEINPROC (RPC),
    /// then the closing DONE, or RETURNSTATUS and DONEPROC for an RPC. A PostgreSQL error becomes an ERROR token.
    /// </summary>
    async Task ExecuteAsync(string original, string sql, List<NpgsqlParameter> parameters, bool rpc, bool more, string proc = "")
    {
        long? affected;
        try
        {
            try { affected = await QueryAsync(original, sql, parameters, rpc); }
            catch (PostgresException e) when (e.SqlState == "42P18" && !_wroteResult && parameters.Any(p => p.NpgsqlDbType == NpgsqlDbType.Unknown))
            {
                // A string parameter only used where PostgreSQL cannot infer a type (as in "@p IS NULL"): send it as text.
                foreach (var p in parameters.Where(p => p.NpgsqlDbType == NpgsqlDbType.Unknown)) p.NpgsqlDbType = NpgsqlDbType.Text;
                affected = await QueryAsync(original, sql, parameters, rpc);
            }
        }
        catch (Exception e) when (e is NpgsqlException or OperationCanceledException or InvalidCastException or OverflowException or NotSupportedException)
        {
            if (AttentionPending) return;
            var number = (e as PostgresException)?.SqlState switch
            {
                "42501" => 229, "42P01" => 208, "42883" => 2812, "42703" => 207, "42601" => 102, _ => 50000,
            };
            FailRequest(rpc, more, e is PostgresException pe ? pe.MessageText : e.Message, number, proc);
            return;
        }
        if (affected is null) return; // cut short by an attention

        int status = (more ? TdsConnection.DoneMore : 0) | (affected >= 0 ? TdsConnection.DoneCount : 0);
        if (rpc)
        {
            _tds.U8(0x79); _tds.I32(0); // RETURNSTATUS 0
            _tds.Done(TdsConnection.TokDoneProc, status, 0xE0, Math.Max(affected.Value, 0));
        }
        else _tds.Done(TdsConnection.TokDone, status, affected >= 0 ? 0xC5 : 0, Math.Max(affected.Value, 0));
    }

    bool _wroteResult;

    /// <summary>Writes the result sets; returns the rows affected by non-SELECT statements (-1: none), null on attention.</summary>
    async Task<long?> QueryAsync(string original, string sql, List<NpgsqlParameter> parameters, bool rpc)
    {
        _wroteResult = false;
        await using var cmd = new NpgsqlCommand(sql, _pg);
        cmd.Parameters.AddRange(parameters.ToArray());
        try
        {
            lock (_gate)
            {
                if (_attention) return null;
                _running = cmd;
            }
            await using var reader = await cmd.ExecuteReaderAsync();
            do
            {
                if (reader.FieldCount == 0 || (reader.FieldCount == 1 && reader.GetDataTypeName(0) == "void")) continue;
                var rows = new List<object?[]>();
                while (await reader.ReadAsync())
                {
                    var row = new object?[reader.FieldCount];
                    for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
                var cols = Enumerable.Range(0, reader.FieldCount).Select(i => Describe(reader, i, rows, original)).ToList();
                _tds.ColMetadata(cols);
                _wroteResult = true;
                foreach (var row in rows)
                {
                    _tds.Row(cols, row);
                    await _tds.MaybeFlushAsync();
                    if (AttentionPending) return null;
                }
                _tds.Done(rpc ? TdsConnection.TokDoneInProc : TdsConnection.TokDone,
                    TdsConnection.DoneMore | TdsConnection.DoneCount, 0xC1, rows.Count);
            } while (await reader.NextResultAsync());
            return reader.RecordsAffected;
        }
        finally
        {
            lock (_gate) _running = null;
            cmd.Parameters.Clear(); // the parameters may be used again by a retry
        }
    }

    /// <summary>The SQL Server column for PostgreSQL column i; text-like values are turned into strings in place.</summary>
    static TdsColumn Describe(NpgsqlDataReader reader, int i, List<object?[]> rows, string original)
    {
        string name = RestoreName(reader.GetName(i), original);
        string pgType = reader.GetDataTypeName(i);
        var clr = reader.GetFieldType(i);
        if (clr == typeof(int)) return new(name, TdsType.IntN, 4);
        if (clr == typeof(long) || clr == typeof(uint)) return new(name, TdsType.IntN, 8);
        if (clr == typeof(short)) return new(name, TdsType.IntN, 2);
        if (clr == typeof(double)) return new(name, TdsType.FltN, 8);
        if (clr == typeof(float)) return new(name, TdsType.FltN, 4);
        if (clr == typeof(bool)) return new(name, TdsType.BitN, 1);
        if (clr == typeof(DateOnly)) return new(name, TdsType.DateN);
        if (clr == typeof(DateTime))
            return pgType.StartsWith("timestamp with") ? new(name, TdsType.DateTime2N) : new(name, TdsType.DateTimeN, 8);
        if (clr == typeof(decimal))
        {
            var m = Regex.Match(pgType, @"^numeric\((\d+),\s*(\d+)\)");
            byte precision = 38, scale = 0;
            if (m.Success) (precision, scale) = (byte.Parse(m.Groups[1].Value), byte.Parse(m.Groups[2].Value));
            else foreach (var row in rows) if (row[i] is decimal v) scale = Math.Max(scale, v.Scale);
            return new(name, TdsType.DecimalN, TdsType.DecimalLength(precision), precision, scale);
        }
        if (clr == typeof(byte[]))
            return new(name, TdsType.VarBinary, Plp: rows.Any(r => r[i] is byte[] { Length: > 8000 }));
        bool plp = false;
        foreach (var row in rows)
            if (row[i] is { } v)
            {
                var s = TdsType.AsText(v);
                row[i] = s;
                plp |= s.Length > 4000;
            }
        return new(name, TdsType.NVarChar, Plp: plp);
    }

    /// <summary>
    /// PostgreSQL folds unquoted aliases to lower case; give such a name back the spelling the T-SQL used
    /// (preferably where it follows AS).
    /// </summary>
    static string RestoreName(string name, string original)
    {
        if (name == "?column?") return "";
        if (original.Length == 0 || name != name.ToLowerInvariant()) return name;
        var id = Regex.Escape(name);
        var m = Regex.Match(original, $@"\bAS\s+({id})(?![\w@#$])", RegexOptions.IgnoreCase);
        if (!m.Success) m = Regex.Match(original, $@"(?<![\w@#$])({id})(?![\w@#$])", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : name;
    }
}
