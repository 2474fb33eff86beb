// Stand-in for Microsoft SQL Server, which cannot run here: a small TDS server on 127.0.0.1 for
// Mono's SqlClient. It knows one login and one database, a SQLite file (filled from
// db/schema.sql when new) to which every statement is handed on through Mono.Data.Sqlite, and it
// answers the named instance SQLEXPRESS on UDP port 1434.
// Usage: mono SqlServer.exe PORT LOGIN PASSWORD FILE.db
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public class Server
    {
        static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0x34 };
        static readonly byte[] Descriptor = { 8, 1, 0, 0, 0, 0, 0, 0, 0 };
        static readonly byte[] Empty = { 0 };
        string login, password, database, file;

        public static void Main(string[] args)
        {
            Console.WriteLine("Listening on 127.0.0.1," + Start(int.Parse(args[0]), args[1], args[2], args[3]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts the server in the background on port (0: a free one) and returns that port.
        /// </summary>
        public static int Start(int port, string login, string password, string file)
        {
            if (!File.Exists(file))
            {
                SqliteConnection.CreateFile(file);
                using (SqliteConnection db = Open(file))
                using (StreamReader schema = new StreamReader(typeof(Server).Assembly.GetManifestResourceStream("schema.sql")))
                    new SqliteCommand(Translate(schema.ReadToEnd()), db).ExecuteNonQuery();
            }
            // Listens on the loopback address only, so clients on other machines cannot connect,
            // unlike SQL Server listening on TCP.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Server server = new Server();
            server.login = login;
            server.password = password;
            server.database = Path.GetFileNameWithoutExtension(file);
            server.file = file;
            Background(delegate { while (true) { TcpClient client = listener.AcceptTcpClient(); Background(delegate { server.Serve(client); }); } });
            Background(delegate { Browser(port); });
            return port;
        }

        static void Background(ThreadStart start)
        {
            new Thread(start) { IsBackground = true }.Start();
        }

        static SqliteConnection Open(string file)
        {
            SqliteConnection db = new SqliteConnection("Data Source=" + file);
            db.Open();
            return db;
        }

        static string Translate(string sql)
        {
            sql = Regex.Replace(sql, @"\bdbo\.", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bN'", "'");
            sql = Regex.Replace(sql, @"\bCONVERT\s*\(\s*(\w+)\s*,\s*([^()]*?)\s*\)", "CAST($2 AS $1)", RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
        }

        // SQL Server Browser: where the named instance SQLEXPRESS listens.
        static void Browser(int port)
        {
            try
            {
                using (UdpClient udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434)))
                    while (true)
                    {
                        IPEndPoint from = null;
                        byte[] ask = udp.Receive(ref from);
                        // Only a direct query for SQLEXPRESS gets an answer, and it always reports
                        // the same version. Broadcast enumeration requests go unanswered, although
                        // the SQL Server Browser answers them.
                        if (ask.Length < 2 || ask[0] != 4 || Encoding.ASCII.GetString(ask, 1, ask.Length - 1).TrimEnd('\0').ToUpperInvariant() != "SQLEXPRESS") continue;
                        byte[] text = Encoding.ASCII.GetBytes("ServerName;" + Dns.GetHostName() + ";InstanceName;SQLEXPRESS;IsClustered;No;Version;15.0.2000.5;tcp;" + port + ";;");
                        byte[] answer = new byte[text.Length + 3];
                        answer[0] = 5;
                        BitConverter.GetBytes((ushort)text.Length).CopyTo(answer, 1);
                        text.CopyTo(answer, 3);
                        udp.Send(answer, answer.Length, from);
                    }
            }
            catch (SocketException) { } // port 1434 is taken: no named instance here
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (NetworkStream net = client.GetStream())
                using (SqliteConnection db = Open(file))
                {
                    bool inTransaction = false, reset;
                    byte type;
                    byte[] b;
                    while ((b = Receive(net, out type, out reset)) != null)
                    {
                        if (reset && inTransaction)
                        {
                            Exec(db, "ROLLBACK");
                            inTransaction = false;
                        }
                        MemoryStream ms = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(ms);
                        // Other packet types, such as an attention, are read and dropped: ms stays
                        // empty, so Send writes no packet. SQL Server, by contrast, acknowledges
                        // an attention.
                        int p = type == 0x01 || type == 0x03 || type == 0x0E ? BitConverter.ToInt32(b, 0) : 0; // ALL_HEADERS
                        // The pre-login reply is the same fixed bytes whatever options the client
                        // sends, whereas SQL Server answers according to the client's options.
                        if (type == 0x12)
                            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 });
                        else if (type == 0x10 && !Login(b, w))
                        {
                            Send(net, ms.ToArray());
                            return;
                        }
                        else if (type == 0x01)
                            Done(w, 0xFD, Run(db, Encoding.Unicode.GetString(b, p, b.Length - p), null, w, 0xFD) ? 0 : 2, 0, 0);
                        else if (type == 0x03)
                            Rpc(db, b, p + 6, w); // after 0xFFFF, the procedure id and the options
                        else if (type == 0x0E)
                        {
                            int code = BitConverter.ToUInt16(b, p);
                            // Only begin and commit are told apart; any other request code is run
                            // as a rollback of the whole transaction.
                            Exec(db, code == 5 ? "BEGIN" : code == 7 ? "COMMIT" : "ROLLBACK");
                            inTransaction = code == 5;
                            if (code == 5) Env(w, 8, Descriptor, Empty);
                            else Env(w, (byte)(code == 7 ? 9 : 10), Empty, Descriptor);
                            Done(w, 0xFD, 0, 0, 0);
                        }
                        Send(net, ms.ToArray());
                    }
                }
            }
            catch (Exception) { } // the client went away
        }

        static byte[] Receive(Stream net, out byte type, out bool reset)
        {
            MemoryStream body = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            reset = false;
            do
            {
                if (!Fill(net, header)) return null;
                type = header[0];
                reset |= (header[1] & 0x08) != 0;
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!Fill(net, data)) return null;
                body.Write(data, 0, data.Length);
            } while ((header[1] & 0x01) == 0);
            return body.ToArray();
        }

        static bool Fill(Stream net, byte[] buffer)
        {
            for (int n = 0, r; n < buffer.Length; n += r)
                if ((r = net.Read(buffer, n, buffer.Length - n)) <= 0) return false;
            return true;
        }

        static void Send(Stream net, byte[] data)
        {
            // Replies always go out in 4096-byte packets, header included, whatever packet size
            // the client's login asked for. SQL Server takes that request into account.
            for (int at = 0, id = 1; at < data.Length; at += 4088, id++)
            {
                int n = Math.Min(4088, data.Length - at);
                byte[] packet = new byte[n + 8];
                packet[0] = 4;
                packet[1] = (byte)(at + n == data.Length ? 1 : 0);
                packet[2] = (byte)((n + 8) >> 8);
                packet[3] = (byte)(n + 8);
                packet[6] = (byte)id;
                Buffer.BlockCopy(data, at, packet, 8, n);
                net.Write(packet, 0, packet.Length);
            }
        }

        static string Field(byte[] b, int at)
        {
            return Encoding.Unicode.GetString(b, BitConverter.ToUInt16(b, at), 2 * BitConverter.ToUInt16(b, at + 2));
        }

        bool Login(byte[] b, BinaryWriter w)
        {
            string user = Field(b, 40), db = Field(b, 68);
            byte[] pass = new byte[2 * BitConverter.ToUInt16(b, 46)];
            for (int i = 0; i < pass.Length; i++)
            {
                int x = b[BitConverter.ToUInt16(b, 44) + i] ^ 0xA5;
                pass[i] = (byte)(x << 4 | x >> 4);
            }
            // Only the login given to Start exists. A requested database other than the file's
            // base name is refused, and a login that names no database gets that one.
            if (user != login || Encoding.Unicode.GetString(pass) != password)
                Error(w, 18456, 14, "Login failed for user '" + user + "'.");
            else if (db.Length > 0 && string.Compare(db, database, true) != 0)
                Error(w, 4060, 11, "Cannot open database \"" + db + "\" requested by the login. The login failed.");
            else
            {
                Env(w, 1, Text(database), Text("master"));
                Env(w, 7, new byte[] { 5, 9, 4, 0xD0, 0, 0x34 }, Empty);
                byte[] name = Text("SqlServer stand-in");
                w.Write((byte)0xAD);
                w.Write((ushort)(9 + name.Length));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                w.Write(name);
                w.Write(new byte[] { 15, 0, 7, 0xD0 });
                Env(w, 4, Text("4096"), Text("4096"));
                Done(w, 0xFD, 0, 0, 0);
                return true;
            }
            Done(w, 0xFD, 2, 0, 0);
            return false;
        }

        // sp_executesql: the statement, its declarations, then the values.
        void Rpc(SqliteConnection db, byte[] b, int p, BinaryWriter w)
        {
            List<SqliteParameter> args = new List<SqliteParameter>();
            string sql = null;
            for (int n = 0; p < b.Length; n++)
            {
                string name = Encoding.Unicode.GetString(b, p + 1, 2 * b[p]);
                p += 2 + 2 * b[p]; // the name and the status byte
                byte type = b[p++];
                object value = DBNull.Value;
                if (type == 0xE7)
                {
                    int length = BitConverter.ToUInt16(b, p + 7);
                    p += 9;
                    if (length != 0xFFFF) value = Encoding.Unicode.GetString(b, p, length);
                    else length = 0;
                    p += length;
                }
                else
                {
                    int length = b[p + 1];
                    p += 2;
                    if (type == 0x68 && length > 0) value = b[p] != 0;
                    else if (type == 0x6D && length > 0) value = length == 4 ? BitConverter.ToSingle(b, p) : BitConverter.ToDouble(b, p);
                    else if (type == 0x6F && length > 0) value = new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, p)).AddTicks(BitConverter.ToInt32(b, p + 4) * 100000L / 3);
                    else if (length > 0) value = length == 8 ? BitConverter.ToInt64(b, p) : length == 4 ? BitConverter.ToInt32(b, p) : length == 2 ? BitConverter.ToInt16(b, p) : b[p];
                    p += length;
                }
                if (n == 0) sql = (string)value;
                else if (n > 1) args.Add(new SqliteParameter(name, value));
            }
            bool ok = Run(db, sql, args, w, 0xFF);
            w.Write((byte)0x79);
            w.Write(0);
            Done(w, 0xFE, ok ? 0 : 2, 0xE0, 0);
        }

        // Runs the statements; each result set and each change count ends with a done token.
        static bool Run(SqliteConnection db, string sql, List<SqliteParameter> args, BinaryWriter w, byte done)
        {
            sql = Translate(sql);
            MemoryStream ms = new MemoryStream();
            BinaryWriter rows = new BinaryWriter(ms);
            try
            {
                using (SqliteCommand cmd = new SqliteCommand(sql, db))
                {
                    if (args != null) foreach (SqliteParameter arg in args) cmd.Parameters.Add(arg);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                    {
                        do
                            if (r.FieldCount > 0) Done(rows, done, 0x11, 0xC1, Rows(r, rows));
                        while (r.NextResult());
                        string verb = sql.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
                        // A change count is sent only when the batch text begins with INSERT,
                        // UPDATE or DELETE, and then only one count is sent for the whole batch. A
                        // statement that starts with a comment or WITH gets no count.
                        int command = verb == "INSERT" ? 0xC3 : verb == "UPDATE" ? 0xC5 : verb == "DELETE" ? 0xC4 : 0;
                        if (command != 0) Done(rows, done, 0x11, command, r.RecordsAffected);
                    }
                }
                w.Write(ms.ToArray());
                return true;
            }
            catch (Exception ex)
            {
                // Every failure is reported as error 50000, severity 16, with SQLite's message,
                // not with SQL Server's own number and text for that error.
                Error(w, 50000, 16, ex.Message);
                return false;
            }
        }

        static int Rows(SqliteDataReader r, BinaryWriter w)
        {
            List<object[]> rows = new List<object[]>();
            while (r.Read())
            {
                object[] values = new object[r.FieldCount];
                r.GetValues(values);
                rows.Add(values);
            }
            // Because types come from values, a decimal goes out as a float, and an empty or
            // all-NULL column goes out as nvarchar. Clients can therefore see other types than
            // those declared in the schema.
            TypeCode[] kinds = new TypeCode[r.FieldCount];
            w.Write((byte)0x81);
            w.Write((ushort)r.FieldCount);
            for (int i = 0; i < r.FieldCount; i++)
            {
                // SQLite types values, not columns: the first value that is not NULL decides.
                kinds[i] = TypeCode.String;
                foreach (object[] values in rows)
                    if (!(values[i] is DBNull))
                    {
                        kinds[i] = Kind(values[i]);
                        break;
                    }
                w.Write(0);
                w.Write((ushort)9);
                switch (kinds[i])
                {
                    case TypeCode.Int32: w.Write(new byte[] { 0x26, 4 }); break;
                    case TypeCode.Int64: w.Write(new byte[] { 0x26, 8 }); break;
                    case TypeCode.Boolean: w.Write(new byte[] { 0x68, 1 }); break;
                    case TypeCode.Double: w.Write(new byte[] { 0x6D, 8 }); break;
                    case TypeCode.DateTime: w.Write(new byte[] { 0x6F, 8 }); break;
                    default: w.Write(new byte[] { 0xE7, 0x40, 0x1F }); w.Write(Collation); break;
                }
                w.Write(Text(r.GetName(i)));
            }
            foreach (object[] values in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < values.Length; i++)
                {
                    object v = values[i];
                    if (v is DBNull)
                    {
                        if (kinds[i] == TypeCode.String) w.Write((ushort)0xFFFF);
                        else w.Write((byte)0);
                        continue;
                    }
                    switch (kinds[i])
                    {
                        case TypeCode.Int32: w.Write((byte)4); w.Write(Convert.ToInt32(v)); break;
                        case TypeCode.Int64: w.Write((byte)8); w.Write(Convert.ToInt64(v)); break;
                        case TypeCode.Boolean: w.Write((byte)1); w.Write(Convert.ToBoolean(v)); break;
                        case TypeCode.Double: w.Write((byte)8); w.Write(Convert.ToDouble(v)); break;
                        case TypeCode.DateTime:
                            DateTime d = Convert.ToDateTime(v);
                            w.Write((byte)8);
                            w.Write((d.Date - new DateTime(1900, 1, 1)).Days);
                            w.Write((int)(d.TimeOfDay.Ticks * 3 / 100000));
                            break;
                        default:
                            byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                            w.Write((ushort)s.Length);
                            w.Write(s);
                            break;
                    }
                }
            }
            return rows.Count;
        }

        static TypeCode Kind(object value)
        {
            TypeCode code = Type.GetTypeCode(value.GetType());
            if (code == TypeCode.Byte || code == TypeCode.Int16) return TypeCode.Int32;
            if (code == TypeCode.Single || code == TypeCode.Decimal) return TypeCode.Double;
            if (code == TypeCode.Int32 || code == TypeCode.Int64 || code == TypeCode.Boolean || code == TypeCode.Double || code == TypeCode.DateTime) return code;
            return TypeCode.String;
        }

        static void Exec(SqliteConnection db, string sql)
        {
            new SqliteCommand(sql, db).ExecuteNonQuery();
        }

        // A text as B_VARCHAR: its length in characters, then UTF-16.
        static byte[] Text(string s)
        {
            byte[] text = new byte[1 + 2 * s.Length];
            text[0] = (byte)s.Length;
            Encoding.Unicode.GetBytes(s, 0, s.Length, text, 1);
            return text;
        }

        static void Env(BinaryWriter w, byte type, byte[] newValue, byte[] oldValue)
        {
            w.Write((byte)0xE3);
            w.Write((ushort)(1 + newValue.Length + oldValue.Length));
            w.Write(type);
            w.Write(newValue);
            w.Write(oldValue);
        }

        static void Done(BinaryWriter w, byte token, int status, int command, long count)
        {
            w.Write(token);
            w.Write((ushort)status);
            w.Write((ushort)command);
            w.Write(count);
        }

        static void Error(BinaryWriter w, int number, byte level, string message)
        {
            w.Write((byte)0xAA);
            w.Write((ushort)(14 + 2 * message.Length));
            w.Write(number);
            w.Write((byte)1);
            w.Write(level);
            w.Write((ushort)message.Length);
            w.Write(Encoding.Unicode.GetBytes(message));
            w.Write((ushort)0); // server and procedure names, empty
            w.Write(1);
        }
    }
}
