// Stand-in for SQL Server: replaces the server for the project's tests and example. It speaks the
// small part of TDS 7.4 that System.Data.SqlClient uses here (PRELOGIN without TLS, LOGIN7, SQL
// batches, sp_executesql RPCs, ATTENTION) and hands every statement to one shared SQLite database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class TdsServer : IDisposable
    {
        /// <summary>SQL Server schema names, each an attached in-memory SQLite database.</summary>
        private static readonly string[] Schemas = { "System.Activities.DurableInstancing" };

        /// <summary>GUIDs and datetimes are stored as text in these forms, so = and &lt;= compare right.</summary>
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";

        /// <summary>SQL_Latin1_General_CP1_CI_AS.</summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        private readonly SqliteConnection db;
        private readonly TcpListener listener;
        private readonly List<TcpClient> clients = new List<TcpClient>();

        public TdsServer(int port)
        {
            db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            foreach (string schema in Schemas)
            {
                ExecuteScript("ATTACH DATABASE ':memory:' AS [" + schema + "]");
            }
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>The port actually listened on, valid after Start.</summary>
        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public TdsServer Start()
        {
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return this;
        }

        /// <summary>Runs a script, split into batches on lines that are just GO.</summary>
        public void ExecuteScript(string script)
        {
            foreach (string batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                if (batch.Trim().Length == 0)
                {
                    continue;
                }
                lock (db)
                {
                    using (SqliteCommand command = db.CreateCommand())
                    {
                        command.CommandText = batch;
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
            }
            lock (db)
            {
                db.Dispose();
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    lock (clients)
                    {
                        clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        Send(stream, Handle(type, message));
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            lock (clients)
            {
                clients.Remove(client);
            }
        }

        /// <summary>Reads packets up to the end-of-message bit; the RESETCONNECTION bit is ignored.</summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (stream.ReadAtLeast(header, 8, false) < 8)
                {
                    type = 0;
                    return null;
                }
                type = header[0];
                byte[] payload = new byte[((header[2] << 8) | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static void Send(Stream stream, byte[] data)
        {
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(4096 - 8, data.Length - offset);
                byte[] packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(offset + length == data.Length ? 0x01 : 0x00);
                packet[2] = (byte)((length + 8) >> 8);
                packet[3] = (byte)(length + 8);
                packet[5] = 51;
                packet[6] = packetId++;
                Array.Copy(data, offset, packet, 8, length);
                stream.Write(packet, 0, packet.Length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private byte[] Handle(byte type, byte[] message)
        {
            MemoryStream buffer = new MemoryStream();
            BinaryWriter w = new BinaryWriter(buffer);
            switch (type)
            {
                case 0x12:
                    WritePreLogin(w);
                    break;
                case 0x10:
                    WriteLogin(w, message);
                    break;
                case 0x01:
                    // ALL_HEADERS first, then the batch text.
                    int start = BitConverter.ToInt32(message, 0);
                    Execute(w, Encoding.Unicode.GetString(message, start, message.Length - start), new List<SqliteParameter>(), false);
                    break;
                case 0x03:
                    HandleRpc(w, message);
                    break;
                case 0x06:
                    WriteDone(w, 0xFD, 0x20, 0, 0);
                    break;
                default:
                    WriteError(w, "Unsupported TDS packet type " + type);
                    WriteDone(w, 0xFD, 0x02, 0, 0);
                    break;
            }
            return buffer.ToArray();
        }

        private static void WritePreLogin(BinaryWriter w)
        {
            // VERSION 14.0.1000, ENCRYPTION = ENCRYPT_NOT_SUP, INSTOPT ok, MARS off.
            byte[] tokens = { 0x00, 0x01, 0x02, 0x04 };
            byte[][] values = { new byte[] { 14, 0, 0x03, 0xE8, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[] { 0 } };
            int offset = tokens.Length * 5 + 1;
            for (int i = 0; i < tokens.Length; i++)
            {
                w.Write(new byte[] { tokens[i], (byte)(offset >> 8), (byte)offset, 0, (byte)values[i].Length });
                offset += values[i].Length;
            }
            w.Write((byte)0xFF);
            foreach (byte[] value in values)
            {
                w.Write(value);
            }
        }

        /// <summary>
        /// The credentials in LOGIN7 are never checked, so any login succeeds; the database it
        /// names is only echoed back.
        /// </summary>
        private static void WriteLogin(BinaryWriter w, byte[] login)
        {
            string database = Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, 68), BitConverter.ToUInt16(login, 70) * 2);
            string packetSize = BitConverter.ToInt32(login, 8).ToString(CultureInfo.InvariantCulture);
            WriteEnvChange(w, 1, BVarChar(database), BVarChar("master"));
            WriteEnvChange(w, 7, new byte[] { 5 }, Collation, new byte[] { 0 });
            WriteEnvChange(w, 4, BVarChar(packetSize), BVarChar(packetSize));
            byte[] name = BVarChar("Microsoft SQL Server");
            w.Write((byte)0xAD);
            w.Write((ushort)(1 + 4 + name.Length + 4));
            w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            w.Write(name);
            w.Write(new byte[] { 14, 0, 0x03, 0xE8 });
            WriteDone(w, 0xFD, 0, 0, 0);
        }

        private void HandleRpc(BinaryWriter w, byte[] m)
        {
            List<SqliteParameter> parameters = new List<SqliteParameter>();
            try
            {
                int p = BitConverter.ToInt32(m, 0);
                int nameLength = BitConverter.ToUInt16(m, p);
                p += 2;
                string proc = nameLength == 0xFFFF ? "#" + BitConverter.ToUInt16(m, p) : Encoding.Unicode.GetString(m, p, nameLength * 2);
                p += nameLength == 0xFFFF ? 2 : nameLength * 2;
                // Any other procedure is answered with an error, where SQL Server would run it.
                if (proc != "#10" && !proc.EndsWith("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    throw new NotSupportedException("Only sp_executesql is supported, not " + proc);
                }
                p += 2;
                while (p < m.Length)
                {
                    string name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                    p += 1 + m[p] * 2 + 1;
                    parameters.Add(new SqliteParameter(name, ReadValue(m, ref p)));
                }
            }
            catch (Exception e)
            {
                WriteError(w, e.Message);
                WriteDone(w, 0xFE, 0x02, 0, 0);
                return;
            }
            // @stmt, @params (declarations, not needed by SQLite), then the user's parameters.
            string sql = (string)parameters[0].Value;
            parameters.RemoveRange(0, Math.Min(2, parameters.Count));
            Execute(w, sql, parameters, true);
        }

        /// <summary>Reads one RPC parameter value (TYPE_INFO then data) as SQLite will bind it.</summary>
        private static object ReadValue(byte[] m, ref int p)
        {
            byte type = m[p++];
            if (type == 0xE7)
            {
                int maxLength = BitConverter.ToUInt16(m, p);
                p += 2 + 5;
                if (maxLength != 0xFFFF)
                {
                    int length = BitConverter.ToUInt16(m, p);
                    p += 2;
                    if (length == 0xFFFF)
                    {
                        return DBNull.Value;
                    }
                    p += length;
                    return Encoding.Unicode.GetString(m, p - length, length);
                }
                // nvarchar(max): PLP total length, then chunks up to a zero-length one.
                ulong total = BitConverter.ToUInt64(m, p);
                p += 8;
                if (total == ulong.MaxValue)
                {
                    return DBNull.Value;
                }
                MemoryStream text = new MemoryStream();
                int chunk;
                while ((chunk = BitConverter.ToInt32(m, p)) != 0)
                {
                    text.Write(m, p + 4, chunk);
                    p += 4 + chunk;
                }
                p += 4;
                return Encoding.Unicode.GetString(text.ToArray());
            }
            // Only GUID, integer, datetime and nvarchar parameters are read; others such as
            // decimal, bit or varbinary are rejected, which SQL Server accepts.
            if (type != 0x24 && type != 0x26 && type != 0x6F)
            {
                throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2"));
            }
            int size = m[p + 1];
            p += 2 + size;
            int at = p - size;
            if (size == 0)
            {
                return DBNull.Value;
            }
            switch (type)
            {
                case 0x24:
                    return GuidText(new Guid(new ReadOnlySpan<byte>(m, at, 16)));
                case 0x6F:
                    DateTime date = Epoch.AddDays(BitConverter.ToInt32(m, at)).AddTicks((BitConverter.ToUInt32(m, at + 4) * 10000000L + 150) / 300);
                    return date.ToString(DateFormat, CultureInfo.InvariantCulture);
                default:
                    return size == 8 ? BitConverter.ToInt64(m, at) : size == 4 ? BitConverter.ToInt32(m, at) : size == 2 ? BitConverter.ToInt16(m, at) : m[at];
            }
        }

        private static string GuidText(Guid guid)
        {
            return guid.ToString("D").ToUpperInvariant();
        }

        /// <summary>Runs the statements in SQLite and writes their result sets, counts or error.</summary>
        private void Execute(BinaryWriter w, string sql, List<SqliteParameter> parameters, bool rpc)
        {
            byte done = rpc ? (byte)0xFF : (byte)0xFD;
            ushort finalStatus = 0;
            try
            {
                // SQLite takes an empty IN list, SQL Server's grammar does not.
                if (Regex.IsMatch(sql, @"\bin\s*\(\s*\)", RegexOptions.IgnoreCase))
                {
                    throw new InvalidOperationException("Incorrect syntax near ')'.");
                }
                lock (db)
                {
                    using (SqliteCommand command = db.CreateCommand())
                    {
                        // The text goes to SQLite unchanged, so T-SQL that SQLite does not parse
                        // fails here even where SQL Server would run it.
                        command.CommandText = sql;
                        command.Parameters.AddRange(parameters);
                        // Counted from total_changes: RecordsAffected repeats a stale count after DDL.
                        int changesBefore = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
                        using (SqliteDataReader reader = command.ExecuteReader())
                        {
                            do
                            {
                                if (reader.FieldCount > 0)
                                {
                                    WriteResultSet(w, reader, done);
                                }
                            }
                            while (reader.NextResult());
                            reader.Close();
                            if (reader.RecordsAffected >= 0)
                            {
                                WriteDone(w, done, 0x11, 0xC3, SQLitePCL.raw.sqlite3_total_changes(db.Handle) - changesBefore);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WriteError(w, e.Message);
                finalStatus = 0x02;
            }
            if (rpc)
            {
                w.Write((byte)0x79);
                w.Write(finalStatus == 0 ? 0 : 1);
            }
            WriteDone(w, rpc ? (byte)0xFE : (byte)0xFD, finalStatus, 0, 0);
        }

        /// <summary>
        /// Rows are read first, since a column without a declared type (count(*)) gets its TDS type
        /// from its values: int when they fit, else bigint; anything else is nvarchar.
        /// </summary>
        private static void WriteResultSet(BinaryWriter w, SqliteDataReader reader, byte done)
        {
            int n = reader.FieldCount;
            List<object[]> rows = new List<object[]>();
            while (reader.Read())
            {
                object[] row = new object[n];
                reader.GetValues(row);
                rows.Add(row);
            }
            char[] kinds = new char[n];
            w.Write((byte)0x81);
            w.Write((ushort)n);
            for (int i = 0; i < n; i++)
            {
                kinds[i] = Kind(DeclaredType(reader, i), rows, i);
                w.Write(0u);
                w.Write((ushort)0x0001);
                switch (kinds[i])
                {
                    case 'G':
                        w.Write(new byte[] { 0x24, 16 });
                        break;
                    case 'D':
                        w.Write(new byte[] { 0x6F, 8 });
                        break;
                    case 'I':
                        w.Write(new byte[] { 0x26, 4 });
                        break;
                    case 'L':
                        w.Write(new byte[] { 0x26, 8 });
                        break;
                    default:
                        w.Write(new byte[] { 0xE7, 0xFF, 0xFF });
                        w.Write(Collation);
                        break;
                }
                w.Write(BVarChar(reader.GetName(i)));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < n; i++)
                {
                    WriteValue(w, kinds[i], row[i]);
                }
            }
            WriteDone(w, done, 0x11, 0xC1, rows.Count);
        }

        private static string DeclaredType(SqliteDataReader reader, int i)
        {
            try
            {
                return reader.GetDataTypeName(i).ToLowerInvariant();
            }
            catch (InvalidOperationException)
            {
                return "";
            }
        }

        /// <summary>
        /// Columns declared as decimal, real or bit come back as int or nvarchar depending on their
        /// values, where SQL Server would return their declared types.
        /// </summary>
        private static char Kind(string declared, List<object[]> rows, int i)
        {
            switch (declared)
            {
                case "uniqueidentifier":
                    return 'G';
                case "datetime":
                    return 'D';
                case "bigint":
                    return 'L';
                case "nvarchar":
                case "ntext":
                case "text":
                    return 'S';
            }
            char kind = 'S';
            foreach (object[] row in rows)
            {
                if (row[i] is long)
                {
                    long value = (long)row[i];
                    kind = value < int.MinValue || value > int.MaxValue ? 'L' : kind == 'L' ? 'L' : 'I';
                }
                else if (!(row[i] is DBNull))
                {
                    return 'S';
                }
            }
            return kind == 'S' && (declared == "int" || declared == "integer") ? 'I' : kind;
        }

        private static void WriteValue(BinaryWriter w, char kind, object value)
        {
            bool isNull = value is DBNull;
            switch (kind)
            {
                case 'G':
                    w.Write((byte)(isNull ? 0 : 16));
                    if (!isNull)
                    {
                        w.Write(Guid.Parse((string)value).ToByteArray());
                    }
                    break;
                case 'D':
                    w.Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                    {
                        DateTime date = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                        w.Write((date.Date - Epoch).Days);
                        w.Write((uint)((date.TimeOfDay.Ticks * 300 + 5000000) / 10000000));
                    }
                    break;
                case 'I':
                    w.Write((byte)(isNull ? 0 : 4));
                    if (!isNull)
                    {
                        w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    }
                    break;
                case 'L':
                    w.Write((byte)(isNull ? 0 : 8));
                    if (!isNull)
                    {
                        w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                    }
                    break;
                default:
                    // nvarchar(max) as PLP: total length, one chunk, terminator.
                    if (isNull)
                    {
                        w.Write(ulong.MaxValue);
                        break;
                    }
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

        private static byte[] BVarChar(string value)
        {
            byte[] bytes = new byte[1 + value.Length * 2];
            bytes[0] = (byte)value.Length;
            Encoding.Unicode.GetBytes(value, 0, value.Length, bytes, 1);
            return bytes;
        }

        private static void WriteEnvChange(BinaryWriter w, byte type, params byte[][] parts)
        {
            int length = 1;
            foreach (byte[] part in parts)
            {
                length += part.Length;
            }
            w.Write((byte)0xE3);
            w.Write((ushort)length);
            w.Write(type);
            foreach (byte[] part in parts)
            {
                w.Write(part);
            }
        }

        private static void WriteDone(BinaryWriter w, byte token, ushort status, ushort command, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write(command);
            w.Write(rows);
        }

        private static void WriteError(BinaryWriter w, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message);
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + 1 + 4));
            // Every error carries the same number, severity and state whatever SQLite reported, so
            // callers cannot tell errors apart by SqlException.Number as they can with SQL Server.
            w.Write(50000);
            w.Write((byte)1);
            w.Write((byte)16);
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((byte)0);
            w.Write((byte)0);
            w.Write(1);
        }
    }
}
