// Stand-in for the ProductAnalyse SQL Server, which cannot be had here: a small TDS 7.4 server on 127.0.0.1 that the
// real System.Data.SqlClient talks to. Written from the MS-TDS specification: PRELOGIN (no encryption), LOGIN7 (no
// accounts kept), and SQL batches handed to a SQLite database, answered as COLMETADATA/ROW/DONE or ERROR tokens.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;

namespace TdsServer
{
    public sealed class TdsServer : IDisposable
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        private readonly TcpListener _listener;
        private readonly string _databaseFile;

        public TdsServer(int port, string databaseFile)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _databaseFile = databaseFile;
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = _listener.AcceptTcpClient();
                        new Thread(() => Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception) // the listener was stopped
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listener.Stop();

        private void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            using (var db = new SqliteConnection("Data Source=" + _databaseFile))
            {
                int packetSize = 4096;
                try
                {
                    db.Open();
                    while (true)
                    {
                        byte type = ReadMessage(stream, out byte[] payload);
                        var reply = new MemoryStream();
                        var w = new BinaryWriter(reply, Encoding.Unicode);
                        switch (type)
                        {
                            case 0x12: // PRELOGIN
                                // A client that demands encryption fails against this answer,
                                // where SQL Server would negotiate TLS.
                                w.Write(new byte[] { 0x00, 0, 21, 0, 6, 0x01, 0, 27, 0, 1, 0x02, 0, 28, 0, 1, 0x04, 0, 29, 0, 1, 0xFF });
                                w.Write(new byte[] { 15, 0, 0x07, 0xD0, 0, 0, 0x02, 0x00, 0x00 }); // version, ENCRYPT_NOT_SUP, instance ok, no MARS
                                break;
                            case 0x10: // LOGIN7
                                packetSize = BitConverter.ToInt32(payload, 8);
                                // Any login name, password and database name are accepted and the
                                // requested database is echoed back, where SQL Server rejects an
                                // unknown login or database with an error.
                                string database = Encoding.Unicode.GetString(payload, BitConverter.ToUInt16(payload, 68), 2 * BitConverter.ToUInt16(payload, 70));
                                EnvChange(w, 1, database, "master");
                                EnvChange(w, 7, Collation, new byte[0]);
                                byte[] name = Encoding.Unicode.GetBytes("TdsStandIn");
                                w.Write((byte)0xAD);
                                w.Write((ushort)(10 + name.Length));
                                w.Write(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2) });
                                w.Write(name);
                                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
                                EnvChange(w, 4, packetSize.ToString(), packetSize.ToString());
                                Done(w, 0, 0, 0);
                                break;
                            case 0x01: // SQL batch: ALL_HEADERS, then the text
                                int headers = BitConverter.ToInt32(payload, 0);
                                // The text runs as SQLite SQL, so T-SQL that SQLite does not
                                // understand fails here while it would run on SQL Server.
                                Execute(db, w, Encoding.Unicode.GetString(payload, headers, payload.Length - headers));
                                break;
                            case 0x06: // attention
                                Done(w, 0x20, 0, 0);
                                break;
                            // SqlClient sends commands that carry parameters as RPC requests,
                            // which SQL Server executes but this stub answers only with an error.
                            default:
                                Error(w, 4002, "The stand-in accepts only SQL batches.");
                                Done(w, 0x02, 0, 0);
                                break;
                        }
                        Send(stream, reply.ToArray(), packetSize);
                    }
                }
                catch (Exception) // the client closed its socket
                {
                }
            }
        }

        private static byte ReadMessage(Stream stream, out byte[] payload)
        {
            var message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                ReadExactly(stream, header);
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                ReadExactly(stream, body);
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            payload = message.ToArray();
            return header[0];
        }

        private static void ReadExactly(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) == 0)
                    throw new EndOfStreamException();
        }

        private static void Send(Stream stream, byte[] data, int packetSize)
        {
            int chunk = packetSize - 8;
            byte id = 1;
            for (int offset = 0; offset == 0 || offset < data.Length; offset += chunk)
            {
                int length = Math.Min(chunk, data.Length - offset);
                bool last = offset + length >= data.Length;
                stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0x34, id++, 0 }, 0, 8);
                stream.Write(data, offset, length);
            }
        }

        private static void Execute(SqliteConnection db, BinaryWriter w, string sql)
        {
            try
            {
                using (var cmd = new SqliteCommand(sql, db))
                using (SqliteDataReader reader = cmd.ExecuteReader())
                {
                    do
                    {
                        if (reader.FieldCount == 0) continue;
                        var rows = new List<object[]>();
                        while (reader.Read())
                        {
                            var row = new object[reader.FieldCount];
                            reader.GetValues(row);
                            rows.Add(row);
                        }
                        // Column types come from the first non-null value, not from a declared
                        // schema as on SQL Server. Integers and bools become bigint, other numbers
                        // float and dates datetime; everything else, and any all-null column,
                        // becomes nvarchar(4000).
                        Type[] types = Enumerable.Range(0, reader.FieldCount)
                            .Select(i => rows.Select(r => r[i]).FirstOrDefault(v => !(v is DBNull))?.GetType() ?? typeof(string))
                            .Select(t => t == typeof(DateTime) ? t : t == typeof(double) || t == typeof(float) || t == typeof(decimal) ? typeof(double)
                                       : t == typeof(long) || t == typeof(int) || t == typeof(short) || t == typeof(byte) || t == typeof(bool) ? typeof(long) : typeof(string))
                            .ToArray();
                        ColumnMetadata(w, reader, types);
                        foreach (object[] row in rows)
                            Row(w, row, types);
                        Done(w, 0x11, 0xC1, rows.Count);
                    }
                    while (reader.NextResult());
                    Done(w, reader.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(0, reader.RecordsAffected));
                }
            }
            catch (SqliteException ex)
            {
                string message = ex.Message.Replace(Environment.NewLine, " ");
                // Every SQLite failure other than a missing table or column comes back under the
                // single number 102, while SQL Server gives each kind of error its own number.
                Error(w, message.Contains("no such table") ? 208 : message.Contains("no such column") ? 207 : 102, message);
                Done(w, 0x02, 0, 0);
            }
        }

        private static void ColumnMetadata(BinaryWriter w, SqliteDataReader reader, Type[] types)
        {
            w.Write((byte)0x81);
            w.Write((ushort)types.Length);
            for (int i = 0; i < types.Length; i++)
            {
                w.Write(0u);              // user type
                w.Write((ushort)0x0001);  // nullable
                if (types[i] == typeof(string))
                {
                    w.Write((byte)0xE7);  // NVARCHAR(4000)
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write(types[i] == typeof(DateTime) ? (byte)0x6F : types[i] == typeof(double) ? (byte)0x6D : (byte)0x26);
                    w.Write((byte)8);     // DATETIMN, FLTN or INTN of 8 bytes
                }
                BVarChar(w, reader.GetName(i));
            }
        }

        private static void Row(BinaryWriter w, object[] row, Type[] types)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < row.Length; i++)
            {
                object value = row[i];
                if (types[i] == typeof(string))
                {
                    if (value is DBNull)
                    {
                        w.Write((ushort)0xFFFF);
                        continue;
                    }
                    string text = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                    // Text beyond 4000 characters is cut, where SQL Server returns the whole value
                    // of a longer column.
                    byte[] bytes = Encoding.Unicode.GetBytes(text.Length > 4000 ? text.Substring(0, 4000) : text);
                    w.Write((ushort)bytes.Length);
                    w.Write(bytes);
                }
                else if (value is DBNull)
                {
                    w.Write((byte)0);
                }
                else
                {
                    w.Write((byte)8);
                    if (types[i] == typeof(DateTime))
                    {
                        var at = (DateTime)value;
                        w.Write((at.Date - new DateTime(1900, 1, 1)).Days);
                        w.Write((uint)Math.Round(at.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond));
                    }
                    else if (types[i] == typeof(double))
                        w.Write(Convert.ToDouble(value));
                    else
                        w.Write(Convert.ToInt64(value));
                }
            }
        }

        private static void Done(BinaryWriter w, int status, int command, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(rows);
        }

        private static void Error(BinaryWriter w, int number, string message)
        {
            byte[] text = Encoding.Unicode.GetBytes(message), server = Encoding.Unicode.GetBytes("TdsStandIn");
            w.Write((byte)0xAA);
            w.Write((ushort)(4 + 1 + 1 + 2 + text.Length + 1 + server.Length + 1 + 4));
            w.Write(number);
            w.Write((byte)1);   // state
            w.Write((byte)16);  // class: an error in the request
            w.Write((ushort)message.Length);
            w.Write(text);
            w.Write((byte)(server.Length / 2));
            w.Write(server);
            w.Write((byte)0);   // no procedure
            w.Write(1);         // line
        }

        private static void EnvChange(BinaryWriter w, byte type, string newValue, string oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            w.Write(type);
            BVarChar(w, newValue);
            BVarChar(w, oldValue);
        }

        private static void EnvChange(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(3 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write((byte)newValue.Length);
            w.Write(newValue);
            w.Write((byte)oldValue.Length);
            w.Write(oldValue);
        }

        private static void BVarChar(BinaryWriter w, string value)
        {
            w.Write((byte)value.Length);
            w.Write(Encoding.Unicode.GetBytes(value));
        }

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: TdsServer.exe <port> <sqlite database file>");
                Environment.Exit(2);
            }
            var server = new TdsServer(int.Parse(args[0]), args[1]);
            server.Start();
            Console.WriteLine($"TDS stand-in listening on 127.0.0.1:{server.Port}, database {args[1]} (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
