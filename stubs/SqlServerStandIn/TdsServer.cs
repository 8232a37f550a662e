// A stand-in for SQL Server: a small TDS server on 127.0.0.1 that hands the SQL to SQLite.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// Answers what Mono's SqlClient sends for the engine's calls: PRELOGIN, LOGIN7, SQL batches,
    /// transaction manager requests and RPCs of procedures kept from "create procedure" batches.
    /// </summary>
    public class TdsServer
    {
        const int PacketSize = 4096;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        readonly TcpListener listener;
        readonly string dbFile;

        public TdsServer(int port, string dbFile)
        {
            // Binds only to the loopback address, so only local clients can connect, unlike SQL
            // Server, which can listen on network interfaces.
            listener = new TcpListener(IPAddress.Loopback, port);
            this.dbFile = dbFile;
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            TdsServer server = new TdsServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + " over " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            using (SqliteConnection conn = Open())
            using (SqliteCommand cmd = new SqliteCommand("create table if not exists stand_in_procedures(name text primary key, body text)", conn))
            {
                cmd.ExecuteNonQuery();
            }
            listener.Start();
            Thread accept = new Thread(Accept);
            accept.IsBackground = true;
            accept.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        SqliteConnection Open()
        {
            SqliteConnection conn = new SqliteConnection("Data Source=" + dbFile + ";Default Timeout=30");
            conn.Open();
            return conn;
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                Thread session = new Thread(() => Serve(client));
                session.IsBackground = true;
                session.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (SqliteConnection conn = Open())
            {
                long transaction = 0;
                while (true)
                {
                    int type;
                    byte[] message = ReadMessage(stream, out type);
                    if (message == null)
                    {
                        return;
                    }
                    MemoryStream reply = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(reply, Encoding.Unicode);
                    BinaryReader r = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
                    switch (type)
                    {
                        case 18:
                            WritePrelogin(w);
                            break;
                        case 16:
                            // Any LOGIN7 is acknowledged without reading the user name or
                            // password, so every login succeeds. SQL Server checks credentials and
                            // rejects bad ones.
                            WriteLogin(w);
                            break;
                        case 1:
                            r.BaseStream.Position = r.ReadInt32();
                            RunBatch(conn, Encoding.Unicode.GetString(r.ReadBytes(message.Length - (int)r.BaseStream.Position)), w);
                            break;
                        case 3:
                            r.BaseStream.Position = r.ReadInt32();
                            RunProcedure(conn, r, w);
                            break;
                        case 14:
                            r.BaseStream.Position = r.ReadInt32();
                            RunTransaction(conn, r.ReadUInt16(), ref transaction, w);
                            break;
                        // Any other message type, such as an attention sent to cancel a command,
                        // ends the session here. SQL Server keeps the connection and answers it.
                        default:
                            return;
                    }
                    Send(stream, reply.ToArray());
                }
            }
        }

        static byte[] ReadMessage(Stream stream, out int type)
        {
            MemoryStream message = new MemoryStream();
            type = 0;
            while (true)
            {
                byte[] header = ReadExact(stream, 8);
                if (header == null)
                {
                    return null;
                }
                type = header[0];
                byte[] body = ReadExact(stream, ((header[2] << 8) | header[3]) - 8);
                if (body == null)
                {
                    return null;
                }
                message.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        static byte[] ReadExact(Stream stream, int count)
        {
            byte[] data = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(data, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return data;
        }

        static void Send(Stream stream, byte[] payload)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int size = Math.Min(PacketSize - 8, payload.Length - offset);
                bool last = offset + size == payload.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((size + 8) >> 8), (byte)(size + 8), 0, 0, packetId++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(payload, offset, size);
                offset += size;
            } while (offset < payload.Length);
            stream.Flush();
        }

        static void WritePrelogin(BinaryWriter w)
        {
            // VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): 2 = not supported.
            w.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF });
            w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02 });
        }

        static void WriteLogin(BinaryWriter w)
        {
            WriteEnvChange(w, 7, Collation, new byte[0]);
            string name = "SQL Server stand-in";
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + 1 + name.Length * 2 + 4));
            w.Write((byte)1);
            w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            WriteBVarchar(w, name);
            w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            WriteDone(w, 0xFD, 0, 0, 0);
        }

        static void WriteEnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write((byte)newValue.Length);
            w.Write(newValue);
            w.Write((byte)oldValue.Length);
            w.Write(oldValue);
        }

        static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(count);
        }

        static void WriteBVarchar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        static void WriteError(BinaryWriter w, int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            w.Write(number);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        }

        void RunBatch(SqliteConnection conn, string sql, BinaryWriter w)
        {
            Match create = Regex.Match(sql, @"^\s*create\s+proc(?:edure)?\s+([^\s(]+)(.*?)\bas\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            try
            {
                if (create.Success)
                {
                    // Insert or replace silently overwrites a procedure of the same name and
                    // stores the body unchecked, ignoring the parameter list. SQL Server compiles
                    // the body and fails when the name already exists.
                    using (SqliteCommand cmd = new SqliteCommand("insert or replace into stand_in_procedures(name, body) values(@name, @body)", conn))
                    {
                        cmd.Parameters.AddWithValue("@name", ProcedureName(create.Groups[1].Value));
                        cmd.Parameters.AddWithValue("@body", create.Groups[3].Value);
                        cmd.ExecuteNonQuery();
                    }
                    WriteDone(w, 0xFD, 0, 0, 0);
                    return;
                }
                // Apart from the TOP rewrite, the batch reaches SQLite as written, so T-SQL that
                // SQLite does not understand fails here.
                long changed = Execute(conn, sql, null, w, 0xFD);
                WriteDone(w, 0xFD, (ushort)(changed >= 0 ? 0x10 : 0), 0, Math.Max(changed, 0));
            }
            catch (Exception e)
            {
                // Every batch failure is sent as error 50000, severity 16, with SQLite's message.
                // SQL Server sends the real error's number and severity.
                WriteError(w, 50000, e.Message);
                WriteDone(w, 0xFD, 0x02, 0, 0);
            }
        }

        void RunProcedure(SqliteConnection conn, BinaryReader r, BinaryWriter w)
        {
            ushort length = r.ReadUInt16();
            // A call by procedure id becomes the name "#" plus the id, which no stored body
            // matches, so such calls fail here.
            string name = length == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(length * 2));
            r.ReadUInt16();
            try
            {
                List<SqliteParameter> parameters = new List<SqliteParameter>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    string parameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                    // The parameter status byte is skipped and output parameters are never sent
                    // back, unlike SQL Server.
                    r.ReadByte();
                    parameters.Add(new SqliteParameter(parameter.StartsWith("@") ? parameter : "@" + parameter, ReadValue(r)));
                }
                object body;
                using (SqliteCommand cmd = new SqliteCommand("select body from stand_in_procedures where name = @name", conn))
                {
                    cmd.Parameters.AddWithValue("@name", ProcedureName(name));
                    body = cmd.ExecuteScalar();
                }
                if (body == null)
                {
                    throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
                }
                long changed = Execute(conn, (string)body, parameters, w, 0xFF);
                if (changed >= 0)
                {
                    WriteDone(w, 0xFF, 0x11, 0, changed);
                }
                // The return status is always 0, so XMLSMSSql.ExecuteProcedure reads 0 whatever
                // the body does. SQL Server sends the procedure's RETURN value.
                w.Write((byte)0x79);
                w.Write(0);
                WriteDone(w, 0xFE, 0, 0, 0);
            }
            catch (Exception e)
            {
                WriteError(w, 2812, e.Message);
                WriteDone(w, 0xFE, 0x02, 0, 0);
            }
        }

        static string ProcedureName(string name)
        {
            name = name.Replace("[", "").Replace("]", "");
            return name.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase) ? name.Substring(4) : name;
        }

        static void RunTransaction(SqliteConnection conn, ushort request, ref long transaction, BinaryWriter w)
        {
            byte[] descriptor = BitConverter.GetBytes(transaction);
            // Requests other than begin, commit and rollback, such as save points, get a bare DONE
            // and do nothing.
            switch (request)
            {
                case 5:
                    Run(conn, "begin");
                    transaction++;
                    WriteEnvChange(w, 8, BitConverter.GetBytes(transaction), new byte[0]);
                    break;
                case 7:
                    Run(conn, "commit");
                    WriteEnvChange(w, 9, new byte[0], descriptor);
                    break;
                case 8:
                    Run(conn, "rollback");
                    WriteEnvChange(w, 10, new byte[0], descriptor);
                    break;
            }
            WriteDone(w, 0xFD, 0, 0, 0);
        }

        static void Run(SqliteConnection conn, string sql)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, conn))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs the statements on SQLite and writes each result set with its DONE (or DONEINPROC)
        /// token; returns the rows changed, or -1 when no statement changed any.
        /// </summary>
        static long Execute(SqliteConnection conn, string sql, List<SqliteParameter> parameters, BinaryWriter w, byte doneToken)
        {
            using (SqliteCommand cmd = new SqliteCommand(TopToLimit(sql), conn))
            {
                if (parameters != null)
                {
                    cmd.Parameters.AddRange(parameters.ToArray());
                }
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0)
                        {
                            continue;
                        }
                        List<object[]> rows = new List<object[]>();
                        while (reader.Read())
                        {
                            object[] row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        WriteRows(w, reader, rows);
                        WriteDone(w, doneToken, 0x11, 0xC1, rows.Count);
                    } while (reader.NextResult());
                    return reader.RecordsAffected;
                }
            }
        }

        /// <summary>
        /// SQL Server's "select top N ..." becomes SQLite's "select ... limit N" for that select,
        /// which ends at the bracket that closes it or at the end of the text.
        /// </summary>
        static string TopToLimit(string sql)
        {
            // Only a plain number after TOP is rewritten. TOP (n) reaches SQLite unchanged and
            // fails there.
            Regex top = new Regex(@"\bselect\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);
            Match m;
            while ((m = top.Match(sql)).Success)
            {
                int end = m.Index + m.Length;
                int depth = 0;
                char quote = '\0';
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (quote != '\0')
                    {
                        if (c == quote) quote = '\0';
                    }
                    else if (c == '\'' || c == '"') quote = c;
                    else if (c == '(') depth++;
                    else if (c == ')' && depth-- == 0) break;
                    else if (c == ';' && depth == 0) break;
                }
                sql = sql.Substring(0, m.Index) + "select " + sql.Substring(m.Index + m.Length, end - m.Index - m.Length) + " limit " + m.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        static byte TypeOf(object value)
        {
            if (value is byte[]) return 0xA5;
            if (value is long || value is int || value is short || value is byte || value is bool) return 0x26;
            if (value is double || value is float || value is decimal) return 0x6D;
            if (value is DateTime) return 0x6F;
            return 0xE7;
        }

        static void WriteRows(BinaryWriter w, SqliteDataReader reader, List<object[]> rows)
        {
            int count = reader.FieldCount;
            byte[] types = new byte[count];
            bool[] longs = new bool[count];
            // Column types come from the values, not the schema. Integers and booleans come back
            // as bigint (Int64 in a DataSet), and all-null or mixed columns come back as nvarchar.
            // SQL Server reports each declared type.
            for (int i = 0; i < count; i++)
            {
                foreach (object[] row in rows)
                {
                    if (row[i] is DBNull) continue;
                    byte t = TypeOf(row[i]);
                    if (types[i] == 0 || types[i] == t) types[i] = t;
                    else if ((types[i] == 0x26 || types[i] == 0x6D) && (t == 0x26 || t == 0x6D)) types[i] = 0x6D;
                    else types[i] = 0xE7;
                }
                if (types[i] == 0) types[i] = 0xE7;
                foreach (object[] row in rows)
                {
                    if (!(row[i] is DBNull) && Bytes(types[i], row[i]).Length > 8000) longs[i] = true;
                }
            }
            w.Write((byte)0x81);
            w.Write((ushort)count);
            for (int i = 0; i < count; i++)
            {
                w.Write(0);
                w.Write((ushort)0x0001);
                w.Write(types[i]);
                if (types[i] == 0xE7 || types[i] == 0xA5)
                {
                    w.Write((ushort)(longs[i] ? 0xFFFF : 8000));
                    if (types[i] == 0xE7) w.Write(Collation);
                }
                else
                {
                    w.Write((byte)8);
                }
                WriteBVarchar(w, reader.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < count; i++)
                {
                    WriteValue(w, types[i], longs[i], row[i]);
                }
            }
        }

        static byte[] Bytes(byte type, object value)
        {
            if (type == 0xA5) return value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (value is DateTime) return Encoding.Unicode.GetBytes(((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            if (value is byte[]) return Encoding.Unicode.GetBytes(Encoding.UTF8.GetString((byte[])value));
            return Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        static void WriteValue(BinaryWriter w, byte type, bool isLong, object value)
        {
            bool isNull = value is DBNull;
            switch (type)
            {
                case 0x26:
                    w.Write((byte)(isNull ? 0 : 8));
                    if (!isNull) w.Write(Convert.ToInt64(value));
                    return;
                case 0x6D:
                    w.Write((byte)(isNull ? 0 : 8));
                    if (!isNull) w.Write(Convert.ToDouble(value));
                    return;
                case 0x6F:
                    w.Write((byte)(isNull ? 0 : 8));
                    if (isNull) return;
                    TimeSpan since = (DateTime)value - new DateTime(1900, 1, 1);
                    w.Write(since.Days);
                    w.Write((uint)Math.Round((since - TimeSpan.FromDays(since.Days)).TotalMilliseconds * 0.3));
                    return;
            }
            if (isLong)
            {
                if (isNull)
                {
                    w.Write(ulong.MaxValue);
                    return;
                }
                byte[] data = Bytes(type, value);
                w.Write((ulong)data.Length);
                w.Write(data.Length);
                w.Write(data);
                w.Write(0);
                return;
            }
            if (isNull)
            {
                w.Write((ushort)0xFFFF);
                return;
            }
            byte[] bytes = Bytes(type, value);
            w.Write((ushort)bytes.Length);
            w.Write(bytes);
        }

        /// <summary>
        /// Reads an RPC parameter's TYPE_INFO and value.
        /// </summary>
        static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            switch (type)
            {
                case 0x26:
                case 0x68:
                case 0x6D:
                case 0x6F:
                    {
                        r.ReadByte();
                        byte[] data = r.ReadBytes(r.ReadByte());
                        if (data.Length == 0) return DBNull.Value;
                        if (type == 0x6F) return ToDateTime(data);
                        if (type == 0x6D) return data.Length == 4 ? BitConverter.ToSingle(data, 0) : BitConverter.ToDouble(data, 0);
                        byte[] whole = new byte[8];
                        Array.Copy(data, whole, data.Length);
                        long n = BitConverter.ToInt64(whole, 0);
                        return data.Length == 1 ? n : (data.Length == 2 ? (short)n : (data.Length == 4 ? (long)(int)n : n));
                    }
                case 0xA7:
                case 0xAF:
                case 0xE7:
                case 0xEF:
                case 0xA5:
                case 0xAD:
                    {
                        ushort max = r.ReadUInt16();
                        if (type != 0xA5 && type != 0xAD) r.ReadBytes(5);
                        byte[] data;
                        if (max == 0xFFFF)
                        {
                            data = ReadPlp(r);
                        }
                        else
                        {
                            ushort length = r.ReadUInt16();
                            data = length == 0xFFFF ? null : r.ReadBytes(length);
                        }
                        return Decode(type, data);
                    }
                case 0x23:
                case 0x63:
                case 0x22:
                    {
                        r.ReadInt32();
                        if (type != 0x22) r.ReadBytes(5);
                        int length = r.ReadInt32();
                        return Decode(type, length < 0 ? null : r.ReadBytes(length));
                    }
                default:
                    throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not handled by the stand-in.");
            }
        }

        static byte[] ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            MemoryStream data = new MemoryStream();
            int chunk;
            while ((chunk = r.ReadInt32()) > 0)
            {
                data.Write(r.ReadBytes(chunk), 0, chunk);
            }
            return data.ToArray();
        }

        static object Decode(byte type, byte[] data)
        {
            if (data == null) return DBNull.Value;
            if (type == 0xE7 || type == 0xEF || type == 0x63) return Encoding.Unicode.GetString(data);
            if (type == 0xA5 || type == 0xAD || type == 0x22) return data;
            return Ansi.GetString(data);
        }

        static DateTime ToDateTime(byte[] data)
        {
            if (data.Length == 4)
            {
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(data, 0)).AddMinutes(BitConverter.ToUInt16(data, 2));
            }
            return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(data, 4) / 0.3));
        }
    }
}
