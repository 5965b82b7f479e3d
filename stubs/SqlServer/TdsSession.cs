// One client connection of the SQL Server stand-in: TDS packets in, token streams out.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServer
{
    class TdsSession
    {
        const byte PKT_SQLBATCH = 0x01, PKT_RPC = 0x03, PKT_REPLY = 0x04, PKT_ATTENTION = 0x06, PKT_LOGIN7 = 0x10, PKT_PRELOGIN = 0x12;
        const byte TOKEN_COLMETADATA = 0x81, TOKEN_ROW = 0xD1, TOKEN_DONE = 0xFD, TOKEN_DONEPROC = 0xFE, TOKEN_DONEINPROC = 0xFF;
        const byte TOKEN_ERROR = 0xAA, TOKEN_ENVCHANGE = 0xE3, TOKEN_LOGINACK = 0xAD, TOKEN_RETURNSTATUS = 0x79;
        const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        const ushort CMD_SELECT = 0xC1;
        const byte TYPE_INTN = 0x26, TYPE_BITN = 0x68, TYPE_FLTN = 0x6D, TYPE_NVARCHAR = 0xE7;
        // Latin1_General_CI_AS
        static readonly byte[] sCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        readonly TcpClient mClient;
        readonly NetworkStream mStream;
        int mPacketSize = 4096;
        Database mDatabase;

        public TdsSession(TcpClient client)
        {
            mClient = client;
            mStream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                byte type;
                byte[] message;
                while ((message = ReadMessage(out type)) != null)
                {
                    // An attention only gets its acknowledgement. Each statement has run to its
                    // end before the next packet is read, so nothing is cancelled, whereas SQL
                    // Server stops the running request.
                    if (type == PKT_PRELOGIN)
                        PreLogin();
                    else if (type == PKT_LOGIN7)
                        Login(message);
                    else if (type == PKT_SQLBATCH)
                        Batch(message);
                    else if (type == PKT_RPC)
                        Rpc(message);
                    else if (type == PKT_ATTENTION)
                        Send(w => Done(w, TOKEN_DONE, DONE_ATTN, 0, 0));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                if (mDatabase != null)
                    mDatabase.Dispose();
                mClient.Close();
            }
        }

        byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                if ((n = mStream.Read(buffer, read, count - read)) == 0)
                    return null;
            }
            return buffer;
        }

        /// <summary>The packets of one message joined, or null when the client has gone.</summary>
        byte[] ReadMessage(out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            while (true)
            {
                byte[] header = ReadExactly(8);
                if (header == null)
                    return null;
                type = header[0];
                byte[] body = ReadExactly(((header[2] << 8) | header[3]) - 8);
                if (body == null)
                    return null;
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                    return message.ToArray();
            }
        }

        void Send(Action<BinaryWriter> write)
        {
            var payload = new MemoryStream();
            write(new BinaryWriter(payload, Encoding.Unicode));
            byte[] data = payload.ToArray();
            int chunk = mPacketSize - 8, offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(chunk, data.Length - offset);
                int length = size + 8;
                bool last = offset + size >= data.Length;
                byte[] packet = new byte[length];
                packet[0] = PKT_REPLY;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(length >> 8);
                packet[3] = (byte)length;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, size);
                mStream.Write(packet, 0, length);
                offset += size;
            }
            while (offset < data.Length);
        }

        /// <summary>Version, no encryption, no instance check, no MARS.</summary>
        void PreLogin()
        {
            byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0x00 }, new byte[] { 0x00 } };
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            Send(w =>
            {
                int offset = tokens.Length * 5 + 1;
                for (int i = 0; i < tokens.Length; i++)
                {
                    w.Write(tokens[i]);
                    w.Write(new[] { (byte)(offset >> 8), (byte)offset, (byte)0, (byte)options[i].Length });
                    offset += options[i].Length;
                }
                w.Write((byte)0xFF);
                foreach (byte[] option in options)
                    w.Write(option);
            });
        }

        static string LoginString(byte[] login, int pairOffset)
        {
            int offset = BitConverter.ToUInt16(login, pairOffset), length = BitConverter.ToUInt16(login, pairOffset + 2);
            return Encoding.Unicode.GetString(login, offset, length * 2);
        }

        /// <summary>Any user is let in; the database named in the login is opened.</summary>
        void Login(byte[] login)
        {
            int requested = BitConverter.ToInt32(login, 8);
            string database = LoginString(login, 68);
            if (database.Length == 0)
                database = "master";
            // A login naming a database with no file still succeeds, because SQLite creates the
            // file; SQL Server refuses the login instead.
            mDatabase = new Database(database);
            Send(w =>
            {
                EnvChange(w, 1, database, "master");
                w.Write(TOKEN_ENVCHANGE);
                w.Write((ushort)(1 + 1 + sCollation.Length + 1));
                w.Write((byte)7);
                w.Write((byte)sCollation.Length);
                w.Write(sCollation);
                w.Write((byte)0);
                if (requested >= 512)
                    EnvChange(w, 4, requested.ToString(), mPacketSize.ToString());
                string program = "SqlServer stand-in";
                w.Write(TOKEN_LOGINACK);
                w.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
                w.Write((byte)1);
                w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                BVarChar(w, program);
                w.Write(new byte[] { 16, 0, 0x07, 0xD0 });
                Done(w, TOKEN_DONE, 0, 0, 0);
            });
            if (requested >= 512)
                mPacketSize = requested;
        }

        static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write(TOKEN_ENVCHANGE);
            w.Write((ushort)(1 + 1 + newValue.Length * 2 + 1 + oldValue.Length * 2));
            w.Write(type);
            BVarChar(w, newValue);
            BVarChar(w, oldValue);
        }

        static void Done(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        static int SkipAllHeaders(byte[] message)
        {
            return BitConverter.ToInt32(message, 0);
        }

        void Batch(byte[] message)
        {
            int start = SkipAllHeaders(message);
            Execute(Encoding.Unicode.GetString(message, start, message.Length - start), new Dictionary<string, object>(), false);
        }

        /// <summary>sp_executesql: the statement, the parameter declarations, then the parameters.</summary>
        void Rpc(byte[] message)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = SkipAllHeaders(message);
            // The procedure name or id is skipped, so every RPC runs as sp_executesql; SQL Server
            // would call the procedure it names.
            ushort nameLength = reader.ReadUInt16();
            if (nameLength == 0xFFFF)
                reader.ReadUInt16();
            else
                reader.ReadBytes(nameLength * 2);
            reader.ReadUInt16();

            var values = new List<KeyValuePair<string, object>>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadByte() * 2));
                reader.ReadByte();
                values.Add(new KeyValuePair<string, object>(name, ReadValue(reader)));
            }
            var parameters = new Dictionary<string, object>();
            // Index 0 is the statement and index 1 the declaration string, which is ignored.
            // Parameters bind by name with the types they were sent in, whereas SQL Server checks
            // them against the declarations.
            for (int i = 2; i < values.Count; i++)
                parameters[values[i].Key] = values[i].Value;
            Execute((string)values[0].Value, parameters, true);
        }

        static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0xE7: case 0xEF: case 0xA7: case 0xAF:
                {
                    ushort max = reader.ReadUInt16();
                    reader.ReadBytes(5);
                    byte[] bytes = max == 0xFFFF ? ReadPlp(reader) : ReadUShortBytes(reader);
                    if (bytes == null)
                        return DBNull.Value;
                    return (type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.UTF8).GetString(bytes);
                }
                case 0x63: case 0x23:
                {
                    reader.ReadInt32();
                    reader.ReadBytes(5);
                    int length = reader.ReadInt32();
                    return length < 0 ? (object)DBNull.Value : (type == 0x63 ? Encoding.Unicode : Encoding.UTF8).GetString(reader.ReadBytes(length));
                }
                case 0xA5: case 0xAD:
                {
                    reader.ReadUInt16();
                    return (object)ReadUShortBytes(reader) ?? DBNull.Value;
                }
                case TYPE_INTN: case TYPE_BITN: case TYPE_FLTN:
                {
                    reader.ReadByte();
                    byte length = reader.ReadByte();
                    if (length == 0)
                        return DBNull.Value;
                    byte[] bytes = reader.ReadBytes(length);
                    if (type == TYPE_BITN)
                        return bytes[0] != 0;
                    if (type == TYPE_FLTN)
                        return length == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
                    return length == 1 ? bytes[0] : length == 2 ? BitConverter.ToInt16(bytes, 0) : length == 4 ? BitConverter.ToInt32(bytes, 0) : (object)BitConverter.ToInt64(bytes, 0);
                }
                default:
                    // Other parameter types, such as datetime, decimal or uniqueidentifier, throw
                    // here, though SQL Server accepts them.
                    throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
            }
        }

        static byte[] ReadUShortBytes(BinaryReader reader)
        {
            ushort length = reader.ReadUInt16();
            return length == 0xFFFF ? null : reader.ReadBytes(length);
        }

        static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == 0xFFFFFFFFFFFFFFFF)
                return null;
            var bytes = new MemoryStream();
            for (int chunk; (chunk = reader.ReadInt32()) > 0;)
                bytes.Write(reader.ReadBytes(chunk), 0, chunk);
            return bytes.ToArray();
        }

        void Execute(string sql, Dictionary<string, object> parameters, bool isRpc)
        {
            byte doneToken = isRpc ? TOKEN_DONEINPROC : TOKEN_DONE;
            Send(w =>
            {
                try
                {
                    using (DbDataReader reader = mDatabase.Execute(sql, parameters))
                    {
                        long rows = 0;
                        bool isSelect = reader.FieldCount > 0;
                        // One DONE closes the whole batch, with the command taken from the first
                        // result and the row count from the last result set. SQL Server sends a
                        // DONE for each statement.
                        do
                        {
                            if (reader.FieldCount > 0)
                                rows = RowSet(w, reader);
                        }
                        while (reader.NextResult());
                        reader.Close();
                        Done(w, doneToken, (ushort)(DONE_COUNT | (isRpc ? DONE_MORE : 0)), isSelect ? CMD_SELECT : (ushort)0,
                            isSelect ? rows : Math.Max(reader.RecordsAffected, 0));
                    }
                    if (isRpc)
                    {
                        w.Write(TOKEN_RETURNSTATUS);
                        w.Write(0);
                        Done(w, TOKEN_DONEPROC, 0, 0, 0);
                    }
                }
                catch (Exception ex)
                {
                    // Whatever the statement wrote before it failed is dropped.
                    w.Flush();
                    w.BaseStream.SetLength(0);
                    Error(w, ex.Message.Replace("\r", "").Replace("\n", " "));
                    Done(w, isRpc ? TOKEN_DONEPROC : TOKEN_DONE, DONE_ERROR, 0, 0);
                }
            });
        }

        void Error(BinaryWriter w, string message)
        {
            string server = "127.0.0.1";
            w.Write(TOKEN_ERROR);
            w.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            BVarChar(w, server);
            BVarChar(w, "");
            w.Write(1);
        }

        /// <summary>Column types come from the declared SQLite types: bit, int, bigint, real, else nvarchar.</summary>
        static byte[] ColumnType(string declared)
        {
            // Every column is flagged nullable and typed only from SQLite's declared type name, so
            // dates and decimals come back as nvarchar text; SQL Server sends each column's own
            // type.
            declared = (declared ?? "").ToUpperInvariant();
            if (declared.Contains("BIT"))
                return new byte[] { TYPE_BITN, 1 };
            if (declared.Contains("BIGINT"))
                return new byte[] { TYPE_INTN, 8 };
            if (declared.Contains("INT"))
                return new byte[] { TYPE_INTN, 4 };
            if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB"))
                return new byte[] { TYPE_FLTN, 8 };
            return new byte[] { TYPE_NVARCHAR, 0x40, 0x1F, sCollation[0], sCollation[1], sCollation[2], sCollation[3], sCollation[4] };
        }

        static long RowSet(BinaryWriter w, DbDataReader reader)
        {
            var types = new byte[reader.FieldCount][];
            w.Write(TOKEN_COLMETADATA);
            w.Write((ushort)reader.FieldCount);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                types[i] = ColumnType(reader.GetDataTypeName(i));
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write(types[i]);
                BVarChar(w, reader.GetName(i));
            }
            long rows = 0;
            while (reader.Read())
            {
                rows++;
                w.Write(TOKEN_ROW);
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object value = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    switch (types[i][0])
                    {
                        case TYPE_BITN:
                            w.Write((byte)(value == null ? 0 : 1));
                            if (value != null)
                                w.Write((byte)(Convert.ToBoolean(value) ? 1 : 0));
                            break;
                        case TYPE_INTN:
                            w.Write((byte)(value == null ? 0 : types[i][1]));
                            if (value != null && types[i][1] == 4)
                                w.Write(Convert.ToInt32(value));
                            else if (value != null)
                                w.Write(Convert.ToInt64(value));
                            break;
                        case TYPE_FLTN:
                            w.Write((byte)(value == null ? 0 : 8));
                            if (value != null)
                                w.Write(Convert.ToDouble(value));
                            break;
                        default:
                            if (value == null)
                            {
                                w.Write((ushort)0xFFFF);
                                break;
                            }
                            byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
                            w.Write((ushort)text.Length);
                            w.Write(text);
                            break;
                    }
                }
            }
            return rows;
        }
    }
}
