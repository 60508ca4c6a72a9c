// SQL Server stand-in (not SQL Server): listens on 127.0.0.1 and speaks the SQL Server wire
// protocol (TDS) as far as Mono's SqlClient needs it, handing the SQL to SqliteEngine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public class StandInServer
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener _listener;
        private readonly SqliteEngine _engine = new SqliteEngine();

        /// <summary>
        /// Port 0 takes a free port; Port tells which once started.
        /// </summary>
        public StandInServer(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public SqliteEngine Engine
        {
            get { return _engine; }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Each accepted connection gets its own background thread, with no limit on
                    // how many run at once.
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    byte type;
                    byte[] message;
                    // One request is answered completely before the next is read, so a client's
                    // requests are served strictly in turn.
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        MemoryStream answer = new MemoryStream();
                        Answer(new BinaryWriter(answer, Encoding.Unicode), type, message);
                        Send(stream, answer.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Joins a request's packets up to the one marked last; null when the client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                type = 0;
                if (!ReadFully(stream, header))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            }
            return true;
        }

        private static void Send(Stream stream, byte[] answer)
        {
            const int Payload = 4096 - 8;
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < answer.Length; offset += Payload)
            {
                int length = Math.Min(Payload, answer.Length - offset);
                bool last = offset + length >= answer.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(answer, offset, length);
            }
        }

        private void Answer(BinaryWriter w, byte type, byte[] message)
        {
            switch (type)
            {
                case 0x12:
                    // Prelogin: VERSION at 11 and ENCRYPTION at 17, which is 02: not supported.
                    w.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 9, 0, 0, 0, 0, 0, 0x02 });
                    break;
                case 0x10:
                    // Every login gets this same answer: the user, the password and the rest of
                    // the login message are never read, unlike SQL Server, which checks them.
                    w.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
                    w.Write(Collation);
                    w.Write((byte)0);
                    string program = "SqlServerStandIn";
                    w.Write((byte)0xAD);
                    w.Write((ushort)(10 + 2 * program.Length));
                    w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)program.Length });
                    w.Write(program.ToCharArray());
                    w.Write(new byte[] { 9, 0, 0, 0 });
                    WriteDone(w, 0xFD, 0, 0, 0);
                    break;
                case 0x01:
                    // The message starts with the total length of its headers, which the SQL text
                    // follows.
                    int headers = BitConverter.ToInt32(message, 0);
                    string sql = Encoding.Unicode.GetString(message, headers, message.Length - headers);
                    Run(w, () => _engine.Execute(sql, null), false);
                    break;
                case 0x03:
                    // A procedure is called by name; sp_executesql by its number after FF FF.
                    Run(w, () => Call(message), BitConverter.ToUInt16(message, BitConverter.ToInt32(message, 0)) != 0xFFFF);
                    break;
                case 0x06:
                    WriteDone(w, 0xFD, 0x20, 0, 0);
                    break;
            }
        }

        /// <summary>
        /// An RPC: a procedure runs with the values sent, less those flagged as default;
        /// sp_executesql runs its statement, the first parameter, with the values that follow the
        /// declarations bound under their names.
        /// </summary>
        private List<ResultSet> Call(byte[] message)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            r.ReadBytes(r.ReadInt32() - 4);
            ushort nameLength = r.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? null : new string(r.ReadChars(nameLength));
            // Any unnamed procedure other than number 10, sp_executesql, is refused, where SQL
            // Server would run it.
            if (procedure == null && r.ReadUInt16() != 10)
                throw new NotSupportedException("Only sp_executesql is served.");
            r.ReadUInt16();

            List<object> unnamed = new List<object>();
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string name = new string(r.ReadChars(r.ReadByte()));
                bool isDefault = (r.ReadByte() & 0x02) != 0;
                object value = ReadValue(r);
                if (name == string.Empty)
                    unnamed.Add(value);
                else if (!isDefault)
                    values[name] = value;
            }
            if (procedure == null)
                return _engine.Execute((string)unnamed[0], values);
            List<ResultSet> sets = _engine.ExecuteProcedure(procedure, values);
            if (sets == null)
                throw new ExternalException("Could not find stored procedure '" + procedure + "'.", 2812);
            return sets;
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0xA5)
            {
                ushort max = r.ReadUInt16();
                if (type == 0xE7)
                    r.ReadBytes(Collation.Length);
                byte[] data = max == 0xFFFF ? ReadChunks(r) : ReadBytesOrNull(r, r.ReadUInt16());
                return type == 0xA5 || data == null ? data : (object)Encoding.Unicode.GetString(data);
            }
            if (type == 0x63)
            {
                r.ReadUInt32();
                r.ReadBytes(Collation.Length);
                return Encoding.Unicode.GetString(r.ReadBytes(r.ReadInt32()));
            }

            r.ReadByte();
            byte scale = 0;
            if (type == 0x6C || type == 0x6A)
            {
                r.ReadByte();
                scale = r.ReadByte();
            }
            byte length = r.ReadByte();
            if (length == 0)
                return null;
            byte[] v = new byte[17];
            r.Read(v, 0, length);
            switch (type)
            {
                case 0x26:
                    return length == 1 ? v[0] : length == 2 ? BitConverter.ToInt16(v, 0) : length == 4 ? BitConverter.ToInt32(v, 0) : (object)BitConverter.ToInt64(v, 0);
                case 0x68:
                    return v[0] != 0;
                case 0x6D:
                    return length == 4 ? BitConverter.ToSingle(v, 0) : BitConverter.ToDouble(v, 0);
                case 0x6F:
                    return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0)).AddMilliseconds(BitConverter.ToUInt32(v, 4) / 0.3);
                case 0x24:
                    return new Guid(v.Take(16).ToArray());
                case 0x6C:
                case 0x6A:
                    return new decimal(BitConverter.ToInt32(v, 1), BitConverter.ToInt32(v, 5), BitConverter.ToInt32(v, 9), v[0] == 0, scale);
            }
            throw new NotSupportedException("Type 0x" + type.ToString("X2") + " is not served.");
        }

        private static byte[] ReadBytesOrNull(BinaryReader r, int length)
        {
            return length == 0xFFFF ? null : r.ReadBytes(length);
        }

        /// <summary>
        /// A value of a (max) type: u64 total length, then chunks of u32 length and data up to an
        /// empty one.
        /// </summary>
        private static byte[] ReadChunks(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue)
                return null;
            MemoryStream data = new MemoryStream();
            for (int length; (length = r.ReadInt32()) != 0; )
                data.Write(r.ReadBytes(length), 0, length);
            return data.ToArray();
        }

        /// <summary>
        /// Writes every result set, each ended by DONE, or by DONEINPROC in a procedure, which ends
        /// with RETURNSTATUS 0 and DONEPROC; an error becomes an ERROR token.
        /// </summary>
        private static void Run(BinaryWriter w, Func<List<ResultSet>> execute, bool procedure)
        {
            try
            {
                List<ResultSet> sets = execute();
                for (int i = 0; i < sets.Count; i++)
                {
                    WriteResultSet(w, sets[i]);
                    WriteDone(w, (byte)(procedure ? 0xFF : 0xFD), procedure || i < sets.Count - 1 ? 0x11 : 0x10, 0xC1, sets[i].Rows.Count);
                }
                if (procedure)
                {
                    w.Write((byte)0x79);
                    w.Write(0);
                    WriteDone(w, 0xFE, 0, 0, 0);
                }
                else if (sets.Count == 0)
                    WriteDone(w, 0xFD, 0, 0, 0);
            }
            catch (Exception err)
            {
                // Only an ExternalException keeps its own error number; every other failure, from
                // SQLite among them, is reported as 50000 with the exception's message, where SQL
                // Server reports each error under its own number.
                WriteError(w, err.GetType() == typeof(ExternalException) ? ((ExternalException)err).ErrorCode : 50000, err.Message);
            }
        }

        private static void WriteError(BinaryWriter w, int number, string message)
        {
            string server = "127.0.0.1";
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * server.Length + 1 + 4));
            w.Write(number);
            w.Write(new byte[] { 1, 16 });
            w.Write((ushort)message.Length);
            w.Write(message.ToCharArray());
            w.Write((byte)server.Length);
            w.Write(server.ToCharArray());
            w.Write((byte)0);
            w.Write(1);
            WriteDone(w, 0xFD, 0x02, 0, 0);
        }

        private static void WriteDone(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        private static void WriteResultSet(BinaryWriter w, ResultSet set)
        {
            int[] scales = new int[set.Types.Length];
            w.Write((byte)0x81);
            w.Write((ushort)set.Names.Length);
            for (int i = 0; i < set.Names.Length; i++)
            {
                w.Write(0);
                w.Write((ushort)0x01);
                Type type = set.Types[i];
                if (type == typeof(decimal))
                {
                    foreach (object[] row in set.Rows)
                    {
                        if (row[i] is decimal)
                            scales[i] = Math.Max(scales[i], (decimal.GetBits((decimal)row[i])[3] >> 16) & 0xFF);
                    }
                    // A decimal column takes the largest scale found among its rows, so values
                    // with fewer digits are padded, and an empty column gets scale 0.
                    w.Write(new byte[] { 0x6C, 17, 38, (byte)scales[i] });
                }
                else if (IntegerSize(type) > 0)
                    w.Write(new byte[] { 0x26, (byte)IntegerSize(type) });
                else if (type == typeof(bool))
                    w.Write(new byte[] { 0x68, 1 });
                else if (type == typeof(double) || type == typeof(float))
                    w.Write(new byte[] { 0x6D, 8 });
                else if (type == typeof(DateTime))
                    w.Write(new byte[] { 0x6F, 8 });
                else if (type == typeof(Guid))
                    w.Write(new byte[] { 0x24, 16 });
                else if (type == typeof(byte[]))
                    w.Write(new byte[] { 0xA5, 0xFF, 0xFF });
                else
                {
                    // A column of any type not matched above, strings among them, goes out as a
                    // (max) Unicode string with the fixed collation.
                    w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                    w.Write(Collation);
                }
                // Column names are cut to their first 128 characters.
                string name = set.Names[i].Length > 128 ? set.Names[i].Substring(0, 128) : set.Names[i];
                w.Write((byte)name.Length);
                w.Write(name.ToCharArray());
            }

            foreach (object[] row in set.Rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    WriteValue(w, set.Types[i], scales[i], row[i]);
            }
        }

        /// <summary>
        /// The size in bytes of an integer type; 0 for any other type.
        /// </summary>
        private static int IntegerSize(Type type)
        {
            return type == typeof(byte) ? 1 : type == typeof(short) ? 2 : type == typeof(int) ? 4 : type == typeof(long) ? 8 : 0;
        }

        private static void WriteValue(BinaryWriter w, Type type, int scale, object value)
        {
            if (value == null || value is DBNull)
            {
                if (!type.IsValueType)
                    w.Write(ulong.MaxValue);
                else
                    w.Write((byte)0);
            }
            else if (type == typeof(decimal))
            {
                decimal magnitude = decimal.Truncate(Math.Abs(Convert.ToDecimal(value)) * (decimal)Math.Pow(10, scale));
                int[] bits = decimal.GetBits(magnitude);
                w.Write(new byte[] { 17, (byte)(Convert.ToDecimal(value) < 0 ? 0 : 1) });
                w.Write(bits[0]);
                w.Write(bits[1]);
                w.Write(bits[2]);
                w.Write(0);
            }
            else if (IntegerSize(type) > 0)
            {
                int size = IntegerSize(type);
                w.Write((byte)size);
                w.Write(BitConverter.GetBytes(Convert.ToInt64(value)), 0, size);
            }
            else if (type == typeof(bool))
                w.Write(new byte[] { 1, (byte)(Convert.ToBoolean(value) ? 1 : 0) });
            else if (type == typeof(double) || type == typeof(float))
            {
                w.Write((byte)8);
                w.Write(Convert.ToDouble(value));
            }
            else if (type == typeof(DateTime))
            {
                DateTime time = Convert.ToDateTime(value);
                w.Write((byte)8);
                w.Write((time.Date - new DateTime(1900, 1, 1)).Days);
                w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3));
            }
            else if (type == typeof(Guid))
            {
                w.Write((byte)16);
                w.Write(((Guid)value).ToByteArray());
            }
            else
            {
                // (max) types: the total length, the data as one chunk, and an empty chunk.
                byte[] data = value as byte[] ?? Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                w.Write((ulong)data.Length);
                if (data.Length > 0)
                {
                    w.Write(data.Length);
                    w.Write(data);
                }
                w.Write(0);
            }
        }
    }
}
