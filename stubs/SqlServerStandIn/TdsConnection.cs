// Stand-in for SQL Server: the TDS side of one client connection (pre-login without encryption, login,
// SQL batches, RPC calls, transaction requests) and the tokens it answers with.
using System.Globalization;
using System.Net.Sockets;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn
{
    public class TdsConnection
    {
        const byte SqlBatch = 1, Rpc = 3, Attention = 6, TransactionManager = 14, Login7 = 16, PreLogin = 18;
        const int PacketSize = 4096;

        readonly TcpClient client;
        readonly NetworkStream stream;
        readonly Session session;
        long transactionId;

        public TdsConnection(TcpClient client, Session session)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.session = session;
        }

        public void Run()
        {
            try
            {
                while (ReadMessage(out byte type, out byte[] message))
                {
                    var writer = new TokenWriter();
                    Handle(type, message, writer);
                    Send(writer.ToArray());
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("connection closed: " + e.Message);
            }
            finally
            {
                session.Dispose();
                client.Close();
            }
        }

        void Handle(byte type, byte[] message, TokenWriter writer)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            switch (type)
            {
                case PreLogin:
                    // VERSION, ENCRYPTION (2: not supported), INSTOPT, THREADID, MARS, terminator
                    writer.Bytes(0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
                        11, 0, 0, 0, 0, 0, 2, 0, 0);
                    break;
                case Login7:
                    // The Login7 message is not read, so any user, password and database are
                    // accepted; SQL Server checks the login and answers a bad one with an error.
                    writer.LoginAck();
                    writer.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>());
                    writer.Done(0xFD, 0, 0, -1);
                    break;
                case SqlBatch:
                    SkipAllHeaders(reader);
                    string text = Encoding.Unicode.GetString(message, (int)reader.BaseStream.Position, message.Length - (int)reader.BaseStream.Position);
                    Finish(writer, 0xFD, () => session.RunBatch(text, Session.NewVariables(), writer));
                    break;
                case Rpc:
                    SkipAllHeaders(reader);
                    CallProcedure(reader, writer);
                    break;
                case TransactionManager:
                    SkipAllHeaders(reader);
                    Transaction(reader.ReadUInt16(), writer);
                    break;
                case Attention:
                    // Each message is handled to its end before the next is read, so nothing is
                    // running when an attention arrives. Only the acknowledging DONE is sent,
                    // whereas SQL Server also cancels the running request.
                    writer.Done(0xFD, 0x20, 0, -1);
                    break;
                default:
                    throw new IOException("unsupported TDS packet type " + type);
            }
        }

        void Finish(TokenWriter writer, byte doneToken, Action run)
        {
            try
            {
                run();
                writer.Done(doneToken, 0, 0, -1);
            }
            catch (Exception e)
            {
                writer.Error(e.Message);
                writer.Done(doneToken, 2, 0, -1);
            }
        }

        void CallProcedure(BinaryReader reader, TokenWriter writer)
        {
            writer.InProcedure = true;
            Finish(writer, 0xFE, () => CallProcedure(reader, writer, Session.NewVariables()));
        }

        void CallProcedure(BinaryReader reader, TokenWriter writer, Dictionary<string, object> frame)
        {
            ushort nameLength = reader.ReadUInt16();
            string name = nameLength == 0xFFFF ? "#" + reader.ReadUInt16() : new string(reader.ReadChars(nameLength));
            reader.ReadUInt16(); // option flags
            var names = new List<string>();
            var values = new List<object>();
            var output = new List<int>();
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                names.Add(new string(reader.ReadChars(reader.ReadByte())));
                if ((reader.ReadByte() & 1) != 0)
                {
                    output.Add(names.Count - 1);
                }
                values.Add(ReadValue(reader));
            }
            if (name == "#10" || name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // sp_executesql: the statement, its parameter declarations, then the parameters
                for (int i = 2; i < names.Count; i++)
                {
                    frame[names[i]] = values[i];
                }
                session.RunBatch((string)values[0], frame, writer);
            }
            else
            {
                session.Call(name, names, values, frame, writer);
            }
            foreach (int i in output)
            {
                writer.ReturnValue(i, names[i], frame.TryGetValue(names[i], out object value) ? value : values[i]);
            }
            // The return status is always 0 here; SQL Server sends the value the procedure
            // returns.
            writer.ReturnStatus(0);
        }

        void Transaction(ushort request, TokenWriter writer)
        {
            byte[] descriptor = BitConverter.GetBytes(transactionId);
            switch (request)
            {
                // The isolation level and name that follow a begin request are not read and change
                // nothing; SQL Server applies the requested isolation level.
                case 5: // begin
                    session.Execute("BEGIN");
                    descriptor = BitConverter.GetBytes(++transactionId);
                    writer.EnvChange(8, descriptor, Array.Empty<byte>());
                    break;
                case 7: // commit
                    session.Execute("COMMIT");
                    writer.EnvChange(9, Array.Empty<byte>(), descriptor);
                    break;
                case 8: // rollback
                    session.Rollback();
                    writer.EnvChange(10, Array.Empty<byte>(), descriptor);
                    break;
                default:
                    throw new IOException("unsupported transaction request " + request);
            }
            writer.Done(0xFD, 0, 0, -1);
        }

        static void SkipAllHeaders(BinaryReader reader)
        {
            reader.BaseStream.Position = reader.ReadUInt32();
        }

        static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x6A: case 0x6C:
                    reader.ReadByte(); // maximum length
                    byte scale = 0;
                    if (type == 0x6A || type == 0x6C)
                    {
                        reader.ReadByte(); // precision
                        scale = reader.ReadByte();
                    }
                    int length = reader.ReadByte();
                    if (length == 0)
                    {
                        return null;
                    }
                    byte[] data = reader.ReadBytes(length);
                    switch (type)
                    {
                        case 0x26:
                            return length == 8 ? BitConverter.ToInt64(data) : length == 4 ? BitConverter.ToInt32(data) : length == 2 ? BitConverter.ToInt16(data) : data[0];
                        case 0x68:
                            return data[0] != 0;
                        case 0x6D:
                            return length == 8 ? BitConverter.ToDouble(data) : BitConverter.ToSingle(data);
                        case 0x6F:
                            return length == 8
                                ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10 / 3.0)
                                : new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data)).AddMinutes(BitConverter.ToUInt16(data, 2));
                        default:
                            var magnitude = new BigInteger(data.AsSpan(1), isUnsigned: true);
                            return (decimal)(data[0] == 0 ? -magnitude : magnitude) / (decimal)Math.Pow(10, scale);
                    }
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD:
                    bool plp = reader.ReadUInt16() == 0xFFFF;
                    bool text = type != 0xA5 && type != 0xAD;
                    if (text)
                    {
                        reader.ReadBytes(5); // collation
                    }
                    byte[] bytes = plp ? ReadPlp(reader) : ReadShortLength(reader);
                    if (bytes == null || !text)
                    {
                        return bytes;
                    }
                    // VARCHAR and CHAR text is decoded as Latin-1, with the five collation bytes
                    // skipped; SQL Server uses the code page that the collation names.
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1).GetString(bytes);
                default:
                    throw new NotSupportedException("The SQL Server stand-in does not take parameters of TDS type 0x" + type.ToString("X2"));
            }
        }

        static byte[] ReadShortLength(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue)
            {
                return null;
            }
            var data = new MemoryStream();
            for (int chunk = reader.ReadInt32(); chunk > 0; chunk = reader.ReadInt32())
            {
                data.Write(reader.ReadBytes(chunk));
            }
            return data.ToArray();
        }

        bool ReadMessage(out byte type, out byte[] message)
        {
            var data = new MemoryStream();
            type = 0;
            byte[] header = new byte[8];
            do
            {
                if (!ReadExactly(header))
                {
                    message = null;
                    return false;
                }
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadExactly(body))
                {
                    message = null;
                    return false;
                }
                data.Write(body);
            }
            while ((header[1] & 1) == 0);
            message = data.ToArray();
            return true;
        }

        bool ReadExactly(byte[] buffer)
        {
            try
            {
                stream.ReadExactly(buffer);
                return true;
            }
            catch (EndOfStreamException)
            {
                return false;
            }
        }

        void Send(byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + length == payload.Length;
                int total = length + 8;
                stream.Write(new byte[] { 4, (byte)(last ? 1 : 0), (byte)(total >> 8), (byte)total, 0, 0, packetId++, 0 });
                stream.Write(payload, offset, length);
                offset += length;
            }
            while (offset < payload.Length);
        }
    }

    /// <summary>The tokens of one answer: results, done, error, environment changes and output values.</summary>
    public class TokenWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        const byte IntType = 0x26, FloatType = 0x6D, NVarCharType = 0xE7, VarBinaryType = 0xA5;

        readonly MemoryStream buffer = new MemoryStream();
        readonly BinaryWriter output;

        public TokenWriter()
        {
            output = new BinaryWriter(buffer);
        }

        /// <summary>Statements end with DONEINPROC inside an RPC call, with DONE in a batch.</summary>
        public bool InProcedure { get; set; }

        public byte[] ToArray() => buffer.ToArray();

        public void Bytes(params byte[] bytes) => output.Write(bytes);

        public void LoginAck()
        {
            const string program = "SQL Server stand-in";
            output.Write((byte)0xAD);
            output.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            output.Write((byte)1);
            output.Write(new byte[] { 0x74, 0, 0, 4 }); // TDS 7.4
            BVarChar(program);
            output.Write(new byte[] { 11, 0, 0, 0 });
        }

        public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            output.Write((byte)0xE3);
            output.Write((ushort)(3 + newValue.Length + oldValue.Length));
            output.Write(type);
            output.Write((byte)newValue.Length);
            output.Write(newValue);
            output.Write((byte)oldValue.Length);
            output.Write(oldValue);
        }

        /// <summary>DONE (0xFD), DONEPROC (0xFE) or DONEINPROC (0xFF); count -1 sends no count.</summary>
        public void Done(byte token, ushort status, ushort command, long count)
        {
            output.Write(token);
            output.Write((ushort)(status | (count >= 0 ? 0x10 : 0)));
            output.Write(command);
            output.Write(Math.Max(count, 0));
        }

        public void StatementDone(ushort command, long count)
        {
            Done(InProcedure ? (byte)0xFF : (byte)0xFD, 1, command, count);
        }

        public void Error(string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            const string server = "standin";
            output.Write((byte)0xAA);
            output.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length * 2 + 1 + 4));
            output.Write(50000);
            output.Write((byte)1);
            output.Write((byte)16);
            output.Write((ushort)message.Length);
            output.Write(text);
            BVarChar(server);
            BVarChar("");
            output.Write(0);
        }

        public void Result(string[] names, List<object[]> rows)
        {
            byte[] types = new byte[names.Length];
            output.Write((byte)0x81);
            output.Write((ushort)names.Length);
            for (int c = 0; c < names.Length; c++)
            {
                // Column types come from the values in the rows, not from the table, whereas SQL
                // Server sends the declared type. A column with no rows or only NULLs is sent as
                // NVARCHAR(MAX), and a bool as INT.
                types[c] = TypeOf(rows.Select(r => r[c]));
                output.Write(0); // user type
                output.Write((ushort)1); // nullable
                TypeInfo(types[c]);
                BVarChar(names[c]);
            }
            foreach (object[] row in rows)
            {
                output.Write((byte)0xD1);
                for (int c = 0; c < names.Length; c++)
                {
                    Value(types[c], row[c]);
                }
            }
        }

        public void ReturnValue(int ordinal, string name, object value)
        {
            byte type = TypeOf(new[] { value });
            output.Write((byte)0xAC);
            output.Write((ushort)ordinal);
            BVarChar(name);
            output.Write((byte)1);
            output.Write(0);
            output.Write((ushort)1);
            TypeInfo(type);
            Value(type, value);
        }

        public void ReturnStatus(int status)
        {
            output.Write((byte)0x79);
            output.Write(status);
        }

        /// <summary>Integers as INT (COUNT included) unless one is too large, then BIGINT; reals as FLOAT; the rest as NVARCHAR(MAX).</summary>
        static byte TypeOf(IEnumerable<object> values)
        {
            var present = values.Where(v => v != null && v != DBNull.Value).ToList();
            if (present.Count > 0 && present.All(v => v is byte[]))
            {
                return VarBinaryType;
            }
            if (present.Count == 0 || present.Any(v => !(v is long || v is int || v is short || v is byte || v is bool || v is double || v is float || v is decimal)))
            {
                return NVarCharType;
            }
            if (present.Any(v => v is double || v is float || v is decimal))
            {
                return FloatType;
            }
            return present.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? IntType : (byte)(IntType | 0x80);
        }

        void TypeInfo(byte type)
        {
            if (type == (IntType | 0x80))
            {
                output.Write(new byte[] { IntType, 8 });
                return;
            }
            output.Write(type);
            if (type == IntType)
            {
                output.Write((byte)4);
            }
            else if (type == FloatType)
            {
                output.Write((byte)8);
            }
            else
            {
                output.Write((ushort)0xFFFF);
                if (type == NVarCharType)
                {
                    output.Write(Collation);
                }
            }
        }

        void Value(byte type, object value)
        {
            bool isNull = value == null || value == DBNull.Value;
            switch (type)
            {
                case IntType:
                    output.Write((byte)(isNull ? 0 : 4));
                    if (!isNull) output.Write(Convert.ToInt32(value));
                    break;
                case IntType | 0x80:
                    output.Write((byte)(isNull ? 0 : 8));
                    if (!isNull) output.Write(Convert.ToInt64(value));
                    break;
                case FloatType:
                    output.Write((byte)(isNull ? 0 : 8));
                    if (!isNull) output.Write(Convert.ToDouble(value));
                    break;
                default:
                    if (isNull)
                    {
                        output.Write(ulong.MaxValue);
                        break;
                    }
                    byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(value is DateTime time
                        ? time.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                        : Convert.ToString(value, CultureInfo.InvariantCulture));
                    output.Write((ulong)data.Length);
                    if (data.Length > 0)
                    {
                        output.Write(data.Length);
                        output.Write(data);
                    }
                    output.Write(0);
                    break;
            }
        }

        void BVarChar(string text)
        {
            output.Write((byte)text.Length);
            output.Write(Encoding.Unicode.GetBytes(text));
        }
    }
}
