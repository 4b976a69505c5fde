// Stand-in for SQL Server, not a real one. It listens on a loopback port, speaks the part of TDS 7.4
// that the SqlClient of Mono's System.Data sends for SolviLix, and hands each statement on to
// MariaDB (sql_mode MSSQL, lower_case_table_names=1) after Sql.Translate has turned its T-SQL into
// MariaDB SQL.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using MySqlConnector;

namespace SqlServerStandIn
{
    static class Program
    {
        // Arguments: the port to listen on, and the MariaDB server and port to hand on to.
        static void Main(string[] args)
        {
            int port = int.Parse(args.Length > 0 ? args[0] : "14330");
            string mariaDb = args.Length > 1 ? args[1] : "Server=127.0.0.1;Port=3307";
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", handing on to MariaDB at " + mariaDb);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => new Session(client, mariaDb).Run()) { IsBackground = true }.Start();
            }
        }
    }

    // One client connection, with its own MariaDB connection.
    class Session
    {
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS
        /// <summary>
        /// Every transaction gets this same descriptor, where SQL Server hands out a distinct
        /// descriptor for each transaction.
        /// </summary>
        static readonly byte[] Descriptor = BitConverter.GetBytes(1L);
        const ushort More = 0x01, Error = 0x02, Count = 0x10;
        readonly TcpClient client;
        readonly Stream net;
        readonly string mariaDb;
        readonly MemoryStream output = new MemoryStream();
        readonly BinaryWriter w;
        MySqlConnection db;
        MySqlTransaction transaction;
        string loginDb, bulkTable;

        public Session(TcpClient client, string mariaDb)
        {
            this.client = client;
            net = client.GetStream();
            this.mariaDb = mariaDb;
            w = new BinaryWriter(output);
        }

        public void Run()
        {
            try
            {
                byte[] header = new byte[8];
                while (true)
                {
                    MemoryStream message = new MemoryStream();
                    byte type = 0, status = 0;
                    do
                    {
                        if (!ReadFull(header)) return;
                        if (message.Length == 0) { type = header[0]; status = header[1]; }
                        byte[] payload = new byte[(header[2] << 8 | header[3]) - 8];
                        if (!ReadFull(payload)) return;
                        message.Write(payload, 0, payload.Length);
                    } while ((header[1] & 0x01) == 0);
                    // A reset only moves MariaDB back to the login database. SQL Server also rolls
                    // back an open transaction, drops temporary tables and restores session
                    // settings, and all of these carry over here.
                    byte[] data = message.ToArray();
                    // A pooled connection asks for a reset with its next request.
                    if ((status & 0x08) != 0 && db != null)
                        db.ChangeDatabase(loginDb);
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: if (!Login(data)) { Send(); return; } break;
                        case 0x01: Batch(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0))); break;
                        case 0x0E: TransactionRequest(BitConverter.ToUInt16(data, BitConverter.ToInt32(data, 0))); break;
                        case 0x07: Reply(() => BulkLoad(new BinaryReader(new MemoryStream(data)))); break;
                        // A cancel request is acknowledged at once without stopping anything,
                        // since each request has finished before the next one is read; SQL Server
                        // first aborts the running request.
                        case 0x06: Done(0x20, 0); break;
                    }
                    Send();
                }
            }
            catch (IOException) { }
            finally
            {
                db?.Dispose();
                client.Dispose();
            }
        }

        bool ReadFull(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = net.Read(buffer, read, buffer.Length - read)) == 0) return false;
            return true;
        }

        // Sends what the tokens wrote as one reply message, in packets of 4096 bytes at most.
        void Send()
        {
            byte[] data = output.ToArray();
            output.SetLength(0);
            byte packet = 1;
            int offset = 0;
            do
            {
                int size = Math.Min(4088, data.Length - offset);
                int length = size + 8;
                net.Write(new byte[] { 0x04, (byte)(offset + size == data.Length ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packet++, 0 }, 0, 8);
                net.Write(data, offset, size);
                offset += size;
            } while (offset < data.Length);
        }

        // Answers with no encryption: the login and all that follows go in clear.
        void PreLogin()
        {
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
        }

        bool Login(byte[] data)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, at), BitConverter.ToUInt16(data, at + 2) * 2);
            byte[] password = new byte[BitConverter.ToUInt16(data, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = data[BitConverter.ToUInt16(data, 44) + i] ^ 0xA5;
                password[i] = (byte)((b << 4 | b >> 4) & 0xFF);
            }
            string user = field(40);
            loginDb = field(68);
            // The login's user and password are not checked here but used as MariaDB's own, so
            // access follows MariaDB accounts rather than SQL Server logins.
            db = new MySqlConnection(new MySqlConnectionStringBuilder(mariaDb)
            {
                UserID = user, Password = Encoding.Unicode.GetString(password), Database = loginDb,
                Pooling = false, TreatTinyAsBoolean = false, SslMode = MySqlSslMode.None
            }.ConnectionString);
            try
            {
                db.Open();
            }
            catch (MySqlException ex)
            {
                Console.WriteLine("Login of " + user + " refused: " + ex.Message);
                ErrorToken(18456, "Login failed for user '" + user + "'.", 14);
                Done(Error, 0);
                return false;
            }
            EnvChange(1, Name(loginDb), Name("master"));
            EnvChange(7, Bytes(Collation), Bytes(new byte[0]));
            // The acknowledgement names a fixed product and version whatever MariaDB answers,
            // unlike SQL Server, which reports its own build.
            Token(0xAD, b =>
            {
                b.Write((byte)1);
                b.Write(new byte[] { 0x74, 0, 0, 4 });
                BVarChar(b, "Microsoft SQL Server");
                b.Write(new byte[] { 16, 0, 0, 0 });
            });
            // The packet size is reported as 4096 whatever the client asked for, where SQL Server
            // takes up the size the client requests.
            EnvChange(4, Name("4096"), Name("4096"));
            Done(0, 0);
            return true;
        }

        void TransactionRequest(int request)
        {
            Reply(() =>
            {
                if (request == 5)
                {
                    transaction = db.BeginTransaction();
                    EnvChange(8, Bytes(Descriptor), Bytes(new byte[0]));
                    return;
                }
                if (request == 7) transaction.Commit(); else transaction.Rollback();
                transaction = null;
                EnvChange((byte)(request == 7 ? 9 : 10), Bytes(new byte[0]), Bytes(Descriptor));
            });
        }

        void Batch(string sql)
        {
            Reply(() =>
            {
                foreach (string statement in Sql.Split(Regex.Replace(sql, @"SET\s+FMTONLY\s+ON\s+(.*?)\s+SET\s+FMTONLY\s+OFF", ";$1 limit 0;", Sql.Options), ';'))
                    Execute(statement.Trim());
            });
        }

        // Runs the work and ends the reply, with SQL Server's error when MariaDB refused it.
        void Reply(Action work)
        {
            try
            {
                work();
                Done(0, 0);
            }
            catch (MySqlException ex)
            {
                // MariaDB's error number and message go out as they are, with a fixed severity of
                // 16, so clients see MariaDB numbers rather than SQL Server's numbers for the same
                // failure.
                ErrorToken(ex.Number, ex.Message, 16);
                Done(Error, 0);
            }
        }

        void Execute(string statement)
        {
            if (statement.Length == 0) return;
            bool? condition = null;
            int after = 0;
            Match m = Regex.Match(statement, @"^IF\s+OBJECT_ID\s*\(\s*'([^']*)'\s*,\s*'U'\s*\)\s*IS\s+(NOT\s+)?NULL\b", Sql.Options);
            if (m.Success)
            {
                string[] parts = m.Groups[1].Value.Replace("[", "").Replace("]", "").Split('.');
                condition = Convert.ToInt64(Scalar("select count(*) from information_schema.tables where table_schema = ifnull(@p0, database()) and table_name = @p1",
                    parts.Length == 3 ? parts[0] : null, parts.Last())) > 0 == m.Groups[2].Success;
                after = m.Length;
            }
            else if ((m = Regex.Match(statement, @"^IF\s+(NOT\s+)?EXISTS\s*\(", Sql.Options)).Success)
            {
                int close = Sql.Close(statement, m.Length - 1);
                condition = Convert.ToInt64(Scalar("select exists(" + Sql.Translate(statement.Substring(m.Length, close - m.Length)) + ")")) > 0 != m.Groups[1].Success;
                after = close + 1;
            }
            if (condition != null)
            {
                string rest = statement.Substring(after);
                int otherwise = Sql.TopLevel(rest, "else", 0);
                string branch = condition.Value ? (otherwise < 0 ? rest : rest.Substring(0, otherwise)) : (otherwise < 0 ? "" : rest.Substring(otherwise + 4));
                Execute(Regex.Replace(branch.Trim(), @"^BEGIN\s+(.*)\s+END$", "$1", Sql.Options));
                return;
            }
            if ((m = Regex.Match(statement, @"^insert\s+bulk\s+(\S+)", Sql.Options)).Success)
            {
                bulkTable = Sql.Translate(m.Groups[1].Value);
                Done(More, 0);
                return;
            }
            if ((m = Regex.Match(statement, @"^exec\s+(\S+)\.\.sp_tablecollations_100\s+N'(.*)'$", Sql.Options)).Success)
            {
                // The collation columns always come back null, where SQL Server's procedure gives
                // each column's collation.
                Query("select ordinal_position colid, column_name name, cast(null as char) tds_collation_100, cast(null as char) collation_name " +
                    "from information_schema.columns where table_schema = @p0 and table_name = @p1 order by ordinal_position",
                    m.Groups[1].Value.Trim('[', ']'), m.Groups[2].Value.Split('.').Last().Trim('[', ']'));
                return;
            }
            Query(Sql.Translate(statement));
        }

        MySqlCommand Command(string sql, object[] values)
        {
            MySqlCommand command = new MySqlCommand(sql, db, transaction);
            for (int i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        object Scalar(string sql, params object[] values)
        {
            using (MySqlCommand command = Command(sql, values))
                return command.ExecuteScalar();
        }

        // Runs a statement and writes its result sets, or its count of rows, as TDS tokens.
        void Query(string sql, params object[] values)
        {
            using (MySqlCommand command = Command(sql, values))
            using (DbDataReader reader = command.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    Done(More | Count, Math.Max(reader.RecordsAffected, 0));
                    return;
                }
                var columns = reader.GetColumnSchema();
                char[] kinds = new char[columns.Count];
                byte[] precisions = new byte[columns.Count], scales = new byte[columns.Count];
                w.Write((byte)0x81);
                w.Write((ushort)columns.Count);
                for (int i = 0; i < columns.Count; i++)
                {
                    w.Write(0);
                    w.Write((ushort)1);
                    // Columns are typed from their CLR type alone, and every other type, binary
                    // included, goes out as varchar(8000) in the one fixed collation, unlike SQL
                    // Server, which describes each column by its declared type.
                    Type type = reader.GetFieldType(i);
                    if (type == typeof(long) || type == typeof(ulong) || type == typeof(uint)) { kinds[i] = 'l'; w.Write(new byte[] { 0x26, 8 }); }
                    else if (type == typeof(int) || type == typeof(short) || type == typeof(sbyte) || type == typeof(byte) || type == typeof(ushort)) { kinds[i] = 'i'; w.Write(new byte[] { 0x26, 4 }); }
                    else if (type == typeof(decimal))
                    {
                        kinds[i] = 'd';
                        precisions[i] = (byte)Math.Min(38, columns[i].NumericPrecision ?? 38);
                        scales[i] = (byte)Math.Min(precisions[i], columns[i].NumericScale ?? 0);
                        w.Write(new byte[] { 0x6A, 17, precisions[i], scales[i] });
                    }
                    else if (type == typeof(double) || type == typeof(float)) { kinds[i] = 'f'; w.Write(new byte[] { 0x6D, 8 }); }
                    else if (type == typeof(DateTime)) { kinds[i] = 't'; w.Write(new byte[] { 0x6F, 8 }); }
                    else { kinds[i] = 's'; w.Write((byte)0xE7); w.Write((ushort)8000); w.Write(Collation); }
                    BVarChar(w, columns[i].ColumnName);
                }
                long rows = 0;
                for (; reader.Read(); rows++)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < kinds.Length; i++)
                        WriteValue(kinds[i], reader.IsDBNull(i) ? null : reader.GetValue(i), precisions[i], scales[i]);
                }
                Done(More | Count, rows);
            }
        }

        void WriteValue(char kind, object value, byte precision, byte scale)
        {
            if (value == null)
            {
                if (kind == 's') w.Write((ushort)0xFFFF); else w.Write((byte)0);
                return;
            }
            switch (kind)
            {
                case 'l': w.Write((byte)8); w.Write(Convert.ToInt64(value)); break;
                case 'i': w.Write((byte)4); w.Write(Convert.ToInt32(value)); break;
                case 'f': w.Write((byte)8); w.Write(Convert.ToDouble(value)); break;
                case 'd':
                    SqlDecimal number = SqlDecimal.ConvertToPrecScale(new SqlDecimal((decimal)value), precision, scale);
                    w.Write((byte)17);
                    w.Write((byte)(number.IsPositive ? 1 : 0));
                    foreach (int part in number.Data) w.Write(part);
                    break;
                case 't':
                    DateTime time = (DateTime)value;
                    w.Write((byte)8);
                    w.Write((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays);
                    w.Write((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 3 / 10));
                    break;
                default:
                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ushort)text.Length);
                    w.Write(text);
                    break;
            }
        }

        // The rows of SqlBulkCopy: the column metadata and rows that follow "insert bulk".
        void BulkLoad(BinaryReader r)
        {
            r.ReadByte();
            int count = r.ReadUInt16();
            byte[] types = new byte[count], precisions = new byte[count], scales = new byte[count];
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
            {
                r.ReadBytes(6);
                types[i] = r.ReadByte();
                if (types[i] == 0xE7) r.ReadBytes(7);
                else if (r.ReadByte() > 0 && (types[i] == 0x6A || types[i] == 0x6C)) { precisions[i] = r.ReadByte(); scales[i] = r.ReadByte(); }
                names[i] = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
            }
            string sql = "insert into " + bulkTable + " (" + string.Join(", ", names.Select(n => "[" + n + "]")) + ") values (" + string.Join(", ", names.Select((n, i) => "@p" + i)) + ")";
            long rows = 0;
            // Each row is inserted by its own statement instead of in one bulk load as SQL Server
            // does.
            for (; r.ReadByte() == 0xD1; rows++)
            {
                object[] values = new object[count];
                for (int i = 0; i < count; i++)
                    values[i] = ReadValue(r, types[i], precisions[i], scales[i]);
                using (MySqlCommand command = Command(sql, values))
                    command.ExecuteNonQuery();
            }
            Done(Count, rows);
        }

        static object ReadValue(BinaryReader r, byte type, byte precision, byte scale)
        {
            if (type == 0xE7)
            {
                int size = r.ReadUInt16();
                return size == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(size));
            }
            int length = r.ReadByte();
            if (length == 0) return DBNull.Value;
            switch (type)
            {
                case 0x6D: return length == 4 ? r.ReadSingle() : r.ReadDouble();
                case 0x6F: return new DateTime(1900, 1, 1).AddDays(r.ReadInt32()).AddMilliseconds(r.ReadUInt32() * 10 / 3.0);
                case 0x6A:
                case 0x6C:
                    bool positive = r.ReadByte() == 1;
                    int[] parts = new int[4];
                    Buffer.BlockCopy(r.ReadBytes(length - 1), 0, parts, 0, length - 1);
                    return new SqlDecimal(precision, scale, positive, parts).Value;
                default: return length == 1 ? r.ReadByte() : length == 2 ? r.ReadInt16() : length == 4 ? r.ReadInt32() : (object)r.ReadInt64();
            }
        }

        void Done(ushort status, long rows)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        void ErrorToken(int number, string message, byte severity)
        {
            Console.WriteLine("Error " + number + ": " + message);
            Token(0xAA, b =>
            {
                // The state and line number are always 1 and the server name is fixed, where SQL
                // Server reports the real state, server and line of the failing statement.
                b.Write(number);
                b.Write((byte)1);
                b.Write(severity);
                b.Write((ushort)message.Length);
                b.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(b, "SqlServerStandIn");
                BVarChar(b, "");
                b.Write(1);
            });
        }

        void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, b => { b.Write(type); b.Write(newValue); b.Write(oldValue); });
        }

        void Token(byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            data.WriteTo(output);
        }

        static byte[] Name(string text)
        {
            return new[] { (byte)text.Length }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
        }

        static byte[] Bytes(byte[] value)
        {
            return new[] { (byte)value.Length }.Concat(value).ToArray();
        }

        static void BVarChar(BinaryWriter b, string text)
        {
            b.Write(Name(text));
        }
    }
}
