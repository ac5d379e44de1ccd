// Stand-in for SQL Server (not the real product): a TDS server on 127.0.0.1 that understands just
// what System.Data.SqlClient and Dapper send for the library, and runs each statement on one
// in-memory SQLite database. No TLS, authentication, transactions or output parameters.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Stand-in for SQL Server, serving its connections on a background thread
    /// </summary>
    public sealed class StandInServer : IDisposable
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly byte[] ServerName = Encoding.Unicode.GetBytes("StandIn");

        readonly TcpListener _listener;
        /// <summary>
        /// Every connection shares this one in-memory SQLite database, and Execute locks it, so
        /// statements run one at a time, unlike SQL Server, which runs sessions concurrently; the
        /// data lasts only as long as this object.
        /// </summary>
        readonly SqliteConnection _database = new SqliteConnection("Data Source=:memory:");
        readonly Dictionary<string, string> _procedures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Listens on 127.0.0.1:port (0 takes a free port)
        /// </summary>
        public StandInServer(int port)
        {
            _database.Open();
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        /// <summary>
        /// Runs a script whose batches are separated by GO lines
        /// </summary>
        public void RunScript(string sql)
        {
            foreach (string batch in Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length > 0)
                    Execute(batch, new Dictionary<string, object>());
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_database)
            {
                _database.Dispose();
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    Task.Run(() => Serve(client));
                }
            }
            catch (SocketException)
            {
                // the listener was stopped
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        // The login message is never read, so each client gets the same fixed
                        // reply whatever it sent, and the message handled by the first case also
                        // gets a fixed reply without being read.
                        byte[] reply = type switch
                        {
                            0x12 => new byte[] { 0x01, 0x00, 0x06, 0x00, 0x01, 0xFF, 0x02 },
                            0x10 => Login(),
                            0x01 => Respond(false, () => SqlBatch(message)),
                            0x03 => Respond(true, () => Rpc(message)),
                            _ => null
                        };
                        if (reply != null)
                            Send(stream, reply);
                    }
                }
                catch (IOException)
                {
                    // the client went away
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message; null at the end of the stream
        /// </summary>
        static byte[] ReadMessage(Stream stream, out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            type = 0;
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                    return null;
                type = header[0];
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(body);
                message.Write(body);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        static void Send(Stream stream, byte[] message)
        {
            int offset = 0;
            for (byte id = 1; ; id++)
            {
                int size = Math.Min(4088, message.Length - offset);
                bool last = offset + size == message.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, id, 0 });
                stream.Write(message, offset, size);
                offset += size;
                if (last)
                    return;
            }
        }

        static byte[] Login()
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
            w.Write(Collation);
            w.Write((byte)0);
            w.Write((byte)0xAD);
            w.Write((short)(10 + ServerName.Length));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            WriteName(w, ServerName);
            w.Write(new byte[] { 16, 0, 0, 0 });
            WriteDone(w, 0xFD, 0, 0, 0);
            return buffer.ToArray();
        }

        Result SqlBatch(byte[] message)
        {
            int headers = BitConverter.ToInt32(message, 0);
            return Execute(Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>());
        }

        /// <summary>
        /// A stored procedure's call, or sp_executesql's (id 10): SQL text, declarations, values
        /// </summary>
        Result Rpc(byte[] message)
        {
            var r = new BinaryReader(new MemoryStream(message));
            r.BaseStream.Position = r.ReadInt32();
            int nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            // Named procedures are looked up only among the texts stored by Execute, and of the
            // procedures called by number only 10 is served; SQL Server accepts the others.
            if (procedure == null && r.ReadUInt16() != 10)
                throw new NotSupportedException("Only sp_executesql is served.");
            r.ReadUInt16();

            var values = new List<KeyValuePair<string, object>>();
            while (r.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@');
                r.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(r)));
            }

            string sql;
            if (procedure == null)
            {
                sql = (string)values[0].Value;
                values.RemoveRange(0, 2);
            }
            else if (!_procedures.TryGetValue(procedure.Trim('[', ']'), out sql))
            {
                throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
            }
            return Execute(sql, values);
        }

        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0x63)
            {
                int maxLength = type == 0xE7 ? r.ReadUInt16() : r.ReadInt32();
                r.ReadBytes(Collation.Length);
                if (type == 0x63)
                    return Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
                if (maxLength != 0xFFFF)
                {
                    int length = r.ReadUInt16();
                    return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                    return DBNull.Value;
                var text = new MemoryStream();
                for (int chunk = r.ReadInt32(); chunk != 0; chunk = r.ReadInt32())
                    text.Write(r.ReadBytes(chunk));
                return Encoding.Unicode.GetString(text.ToArray());
            }

            r.ReadByte();
            int size = r.ReadByte();
            byte[] v = r.ReadBytes(size);
            if (size == 0)
                return DBNull.Value;
            // Only Unicode string, Guid, bit, integer and datetime parameters are read, and any
            // other parameter type throws, where SQL Server would accept it.
            switch (type)
            {
                case 0x24:
                    return new Guid(v);
                case 0x68:
                    return v[0] != 0;
                case 0x26:
                    return size == 1 ? v[0] : size == 2 ? BitConverter.ToInt16(v) : size == 4 ? BitConverter.ToInt32(v) : BitConverter.ToInt64(v);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddTicks(BitConverter.ToUInt32(v, 4) * 100000L / 3);
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not served.");
            }
        }

        /// <summary>
        /// Stores a procedure, or runs the SQL with the @names in its text bound, ignoring case,
        /// to the values sent
        /// </summary>
        Result Execute(string sql, IEnumerable<KeyValuePair<string, object>> values)
        {
            var result = new Result();
            lock (_database)
            {
                Match create = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+\[?(\w+)\]?.*?\bAS\b(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (create.Success)
                {
                    // Only the text after AS is kept, so the parameter list and the body are
                    // neither compiled nor checked here, as SQL Server would do, and a later
                    // CREATE of the same name silently replaces the text.
                    _procedures[create.Groups[1].Value] = create.Groups[2].Value;
                    return result;
                }

                // Apart from these two rewrites the SQL must already be valid SQLite, so SQL
                // Server syntax that SQLite lacks fails here.
                sql = Regex.Replace(sql, @"\b(n?varchar|varbinary)\s*\(\s*max\s*\)", "$1", RegexOptions.IgnoreCase);
                sql = Regex.Replace(sql, @"\(\s*nolock\s*\)", "", RegexOptions.IgnoreCase);
                using SqliteCommand command = _database.CreateCommand();
                command.CommandText = sql;
                foreach (Match name in Regex.Matches(sql, @"@\w+"))
                {
                    if (command.Parameters.Contains(name.Value))
                        continue;
                    KeyValuePair<string, object> sent = values.FirstOrDefault(p => p.Key.Equals(name.Value.Substring(1), StringComparison.OrdinalIgnoreCase));
                    if (sent.Key == null)
                        throw new InvalidOperationException("Must declare the scalar variable \"" + name.Value + "\".");
                    // Guids are bound as upper-case text, so SQLite stores and compares them as
                    // strings rather than as uniqueidentifier values.
                    command.Parameters.AddWithValue(name.Value, sent.Value is Guid guid ? guid.ToString().ToUpperInvariant() : sent.Value);
                }

                using SqliteDataReader reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount > 0)
                        result.Sets.Add(ReadSet(reader));
                }
                while (reader.NextResult());
                result.Changes = reader.RecordsAffected;
            }
            return result;
        }

        static ResultSet ReadSet(SqliteDataReader reader)
        {
            var set = new ResultSet { Names = new string[reader.FieldCount], Types = new string[reader.FieldCount] };
            for (int i = 0; i < reader.FieldCount; i++)
                set.Names[i] = reader.GetName(i);
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                for (int i = 0; i < row.Length; i++)
                {
                    // A column's type comes from the declared type behind its first non-null
                    // value, and a column with no such value goes out as text, while SQL Server
                    // sends each column's own type even for empty or all-null results.
                    if (set.Types[i] == null && row[i] != DBNull.Value)
                        set.Types[i] = Kind(reader.GetDataTypeName(i).ToLowerInvariant());
                }
                set.Rows.Add(row);
            }
            for (int i = 0; i < set.Types.Length; i++)
                set.Types[i] = set.Types[i] ?? "text";
            return set;
        }

        /// <summary>
        /// The reply to a batch or an RPC: its results, or the error alone
        /// </summary>
        static byte[] Respond(bool rpc, Func<Result> run)
        {
            var buffer = new MemoryStream();
            var w = new BinaryWriter(buffer);
            try
            {
                Result result = run();
                foreach (ResultSet set in result.Sets)
                {
                    WriteSet(w, set);
                    WriteDone(w, rpc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, set.Rows.Count);
                }
                ushort count = (ushort)(result.Changes >= 0 ? 0x10 : 0);
                if (rpc)
                {
                    WriteDone(w, 0xFF, (ushort)(0x01 | count), 0, Math.Max(result.Changes, 0));
                    w.Write((byte)0x79);
                    w.Write(0);
                    WriteDone(w, 0xFE, 0, 0, 0);
                }
                else
                {
                    WriteDone(w, 0xFD, count, 0, Math.Max(result.Changes, 0));
                }
            }
            catch (Exception e)
            {
                buffer.SetLength(0);
                byte[] text = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA);
                w.Write((short)(14 + text.Length + ServerName.Length));
                w.Write(50000);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((short)(text.Length / 2));
                w.Write(text);
                WriteName(w, ServerName);
                w.Write((byte)0);
                w.Write(1);
                WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, 0x02, 0, 0);
            }
            return buffer.ToArray();
        }

        /// <summary>
        /// COLMETADATA and ROWs, each column typed from its declared type
        /// </summary>
        static void WriteSet(BinaryWriter w, ResultSet set)
        {
            w.Write((byte)0x81);
            w.Write((short)set.Names.Length);
            for (int i = 0; i < set.Names.Length; i++)
            {
                w.Write(0);
                w.Write((short)1);
                w.Write(set.Types[i] switch
                {
                    "guid" => new byte[] { 0x24, 0x10 },
                    "bit" => new byte[] { 0x68, 0x01 },
                    "date" => new byte[] { 0x2A, 0x07 },
                    "long" => new byte[] { 0x26, 0x08 },
                    "int" => new byte[] { 0x26, 0x04 },
                    "float" => new byte[] { 0x6D, 0x08 },
                    _ => new byte[] { 0xE7, 0xFF, 0xFF }
                });
                if (set.Types[i] == "text")
                    w.Write(Collation);
                WriteName(w, Encoding.Unicode.GetBytes(set.Names[i]));
            }

            foreach (object[] row in set.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    WriteValue(w, set.Types[i], row[i]);
            }
        }

        static void WriteValue(BinaryWriter w, string type, object value)
        {
            if (value == DBNull.Value)
            {
                if (type == "text")
                    w.Write(ulong.MaxValue);
                else
                    w.Write((byte)0);
                return;
            }

            switch (type)
            {
                case "guid":
                    w.Write((byte)16);
                    w.Write((value is byte[] bytes ? new Guid(bytes) : Guid.Parse((string)value)).ToByteArray());
                    break;
                case "bit":
                    w.Write((byte)1);
                    w.Write((byte)(Convert.ToInt64(value) != 0 ? 1 : 0));
                    break;
                case "date":
                    DateTime date = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    long time = date.TimeOfDay.Ticks;
                    int days = (date.Date - DateTime.MinValue).Days;
                    w.Write((byte)8);
                    w.Write(new byte[] { (byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(time >> 24), (byte)(time >> 32) });
                    w.Write(new byte[] { (byte)days, (byte)(days >> 8), (byte)(days >> 16) });
                    break;
                case "long":
                    w.Write((byte)8);
                    w.Write(Convert.ToInt64(value));
                    break;
                case "int":
                    w.Write((byte)4);
                    w.Write(Convert.ToInt32(value));
                    break;
                case "float":
                    w.Write((byte)8);
                    w.Write(Convert.ToDouble(value));
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                    w.Write((ulong)text.Length);
                    if (text.Length > 0)
                    {
                        w.Write(text.Length);
                        w.Write(text);
                    }
                    w.Write(0);
                    break;
            }
        }

        /// <summary>
        /// The TDS type that a SQLite declared type (or storage class) is sent as
        /// </summary>
        static string Kind(string declared)
        {
            if (declared.Contains("uniqueidentifier"))
                return "guid";
            if (declared == "bit")
                return "bit";
            if (declared.Contains("date"))
                return "date";
            if (declared == "integer" || declared == "bigint")
                return "long";
            if (declared.Contains("int"))
                return "int";
            if (declared == "real" || declared.Contains("float"))
                return "float";
            return "text";
        }

        static void WriteName(BinaryWriter w, byte[] name)
        {
            w.Write((byte)(name.Length / 2));
            w.Write(name);
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        sealed class Result
        {
            public List<ResultSet> Sets { get; } = new List<ResultSet>();
            public int Changes { get; set; } = -1;
        }

        sealed class ResultSet
        {
            public string[] Names { get; set; }
            public string[] Types { get; set; }
            public List<object[]> Rows { get; } = new List<object[]>();
        }
    }
}
