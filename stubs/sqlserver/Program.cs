// Stands in for SQL Server: a small TDS 7.4 front over SQLite, with only the part of the protocol that
// Mono's System.Data.SqlClient uses for SqlDBHelper.DataLayer. Usage: dotnet run -- PORT DATABASE_FILE [SQL_FILE]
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
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class Program
    {
        public static string DatabaseFile;

        public static void Main(string[] args)
        {
            DatabaseFile = args[1];
            Session setup = new Session(null);
            setup.Batch("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)");
            if (args.Length > 2)
            {
                foreach (string batch in Regex.Split(File.ReadAllText(args[2]), @"^\s*GO\s*$", RegexOptions.Multiline))
                {
                    if (batch.Trim().Length > 0)
                        setup.Batch(batch);
                }
            }

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + ", data in " + DatabaseFile);
            while (true)
            {
                Session session = new Session(listener.AcceptTcpClient());
                new Thread(session.Run) { IsBackground = true }.Start();
            }
        }
    }

    public class Column
    {
        public string Name, BaseName, Table;
        public byte Type, Size, Status;
        public ushort Flags;
    }

    public class Session
    {
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private TcpClient client;
        private SqliteConnection db;
        private MemoryStream reply = new MemoryStream();
        private BinaryWriter w;
        private int packetSize = 4096;

        public Session(TcpClient client)
        {
            this.client = client;
            w = new BinaryWriter(reply);
            db = new SqliteConnection("Data Source=" + Program.DatabaseFile);
            db.Open();
            db.CreateFunction("QUOTENAME", (string s) => s == null ? null : "[" + s.Replace("]", "]]") + "]");
            // Unlike SQL Server's OBJECT_ID, this one finds only tables and views, drops any
            // schema prefix and returns the SQLite rowid. SQL Server's also finds procedures and
            // honours the schema.
            db.CreateFunction("OBJECT_ID", (string name) => name == null ? null : Scalar("SELECT rowid FROM sqlite_master WHERE type IN ('table', 'view') AND name = @p COLLATE NOCASE", name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']', '"')));
            db.CreateFunction("OBJECT_NAME", (long? id) => Scalar("SELECT name FROM sqlite_master WHERE rowid = @p", id));
            // Any non-null id gives "main" in this stub, even an id of no object. SQL Server gives
            // the object's real schema, or null for an unknown id.
            db.CreateFunction("OBJECT_SCHEMA_NAME", (long? id) => id == null ? null : "main");
        }

        private object Scalar(string sql, object value)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, db))
            {
                cmd.Parameters.AddWithValue("@p", value ?? DBNull.Value);
                return cmd.ExecuteScalar();
            }
        }

        public void Run()
        {
            try
            {
                NetworkStream net = client.GetStream();
                byte type;
                byte[] data;
                while ((data = ReadMessage(net, out type)) != null)
                {
                    if (type == 0x12)
                        PreLogin();
                    else if (type == 0x10)
                        Login(data);
                    else if (type == 0x01)
                        Batch(Encoding.Unicode.GetString(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0)));
                    else if (type == 0x03)
                        Rpc(new BinaryReader(new MemoryStream(data, BitConverter.ToInt32(data, 0), data.Length - BitConverter.ToInt32(data, 0))));
                    else
                        Done(0xFD, 0x20, 0);
                    Send(net);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                db.Close();
                client.Close();
            }
        }

        private static byte[] ReadMessage(Stream net, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFull(net, header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFull(net, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFull(Stream net, byte[] buffer, int count)
        {
            int read = 0, n;
            while (read < count)
            {
                if ((n = net.Read(buffer, read, count - read)) == 0)
                    return false;
                read += n;
            }
            return true;
        }

        private void Send(Stream net)
        {
            byte[] data = reply.ToArray();
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                net.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 }, 0, 8);
                net.Write(data, offset, length);
                offset += length;
            } while (offset < data.Length);
            reply.SetLength(0);
        }

        private void PreLogin()
        {
            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF });
            w.Write(new byte[] { 15, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        private void Login(byte[] data)
        {
            // Only the packet size is read from the login record, so any user name and password
            // are accepted and the database is always reported as main. SQL Server checks the
            // login and switches to the requested database.
            packetSize = BitConverter.ToInt32(data, 8);
            Sized(0xE3, x => { x.Write((byte)1); BVarChar(x, "main"); BVarChar(x, "master"); });
            Sized(0xE3, x => { x.Write((byte)7); x.Write((byte)5); x.Write(Collation); x.Write((byte)0); });
            Sized(0xE3, x => { x.Write((byte)4); BVarChar(x, packetSize.ToString()); BVarChar(x, "4096"); });
            Sized(0xAD, x => { x.Write((byte)1); x.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(x, "SQL Server stand-in"); x.Write(new byte[] { 15, 0, 0, 0 }); });
            Done(0xFD, 0, 0);
        }

        public void Batch(string sql)
        {
            // FMTONLY is not kept as a setting here. Only the text between ON and OFF runs, for
            // its columns without rows, and the rest of that batch never runs.
            Match format = Regex.Match(sql, @"SET FMTONLY ON;(.*?)\s*SET FMTONLY OFF", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            Match procedure = Regex.Match(sql, @"^\s*CREATE\s+PROC(?:EDURE)?\s+(\S+).*?\s+AS\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (format.Success)
            {
                Execute(format.Groups[1].Value, null, true, false);
            }
            else if (procedure.Success)
            {
                Dictionary<string, object> values = new Dictionary<string, object> { { "@name", ProcedureName(procedure.Groups[1].Value) }, { "@body", procedure.Groups[2].Value } };
                Execute("INSERT OR REPLACE INTO __procedures (name, body) VALUES (@name, @body)", values, false, false);
            }
            else
            {
                Execute(sql, null, false, false);
            }
        }

        private static string ProcedureName(string name)
        {
            return name.Substring(name.LastIndexOf('.') + 1).Trim('[', ']');
        }

        private void Rpc(BinaryReader r)
        {
            ushort nameLength = r.ReadUInt16();
            string name = nameLength == 0xFFFF ? "#" + r.ReadUInt16() : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
            r.ReadUInt16();
            List<object> positional = new List<object>();
            Dictionary<string, object> values = new Dictionary<string, object>();
            while (r.BaseStream.Position < r.BaseStream.Length)
            {
                string parameter = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2));
                r.ReadByte();
                object value = ReadValue(r);
                if (parameter.Length == 0)
                    positional.Add(value);
                else
                    values[parameter] = value;
            }

            // Of the numbered system procedures, only 10 (sp_executesql) runs. Other names are
            // looked up among procedures saved by Batch, with any schema prefix dropped.
            if (name == "#10")
            {
                Execute((string)positional[0], values, false, true);
                return;
            }
            object body = Scalar("SELECT body FROM __procedures WHERE name = @p", ProcedureName(name));
            if (body == null)
            {
                Error("Could not find stored procedure '" + name + "'.");
                return;
            }
            Execute((string)body, values, false, true);
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0xE7 || type == 0xEF || type == 0xA7 || type == 0xAF)
            {
                Encoding encoding = type == 0xE7 || type == 0xEF ? Encoding.Unicode : Encoding.Latin1;
                ushort max = r.ReadUInt16();
                r.ReadBytes(5);
                if (max != 0xFFFF)
                {
                    ushort length = r.ReadUInt16();
                    return length == 0xFFFF ? null : encoding.GetString(r.ReadBytes(length));
                }
                if (r.ReadUInt64() == ulong.MaxValue)
                    return null;
                MemoryStream text = new MemoryStream();
                for (uint chunk = r.ReadUInt32(); chunk > 0; chunk = r.ReadUInt32())
                    text.Write(r.ReadBytes((int)chunk), 0, (int)chunk);
                return encoding.GetString(text.ToArray());
            }

            r.ReadByte();
            byte scale = 0;
            if (type == 0x6A || type == 0x6C)
            {
                r.ReadByte();
                scale = r.ReadByte();
            }
            byte size = r.ReadByte();
            if (size == 0)
                return null;
            if (type == 0x6A || type == 0x6C)
            {
                bool positive = r.ReadByte() == 1;
                byte[] digits = new byte[16];
                r.Read(digits, 0, size - 1);
                // Decimal parameters become double here, losing precision that SQL Server would
                // keep.
                return (double)new decimal(BitConverter.ToInt32(digits, 0), BitConverter.ToInt32(digits, 4), BitConverter.ToInt32(digits, 8), !positive, scale);
            }
            byte[] bytes = r.ReadBytes(size);
            if (type == 0x68)
                return bytes[0] != 0;
            if (type == 0x6D)
                return size == 4 ? BitConverter.ToSingle(bytes, 0) : BitConverter.ToDouble(bytes, 0);
            if (type == 0x6F)
                return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0).ToString("yyyy-MM-dd HH:mm:ss.fff");
            byte[] integer = new byte[8];
            Array.Copy(bytes, integer, size);
            if ((bytes[size - 1] & 0x80) != 0 && size > 1)
                for (int i = size; i < 8; i++) integer[i] = 0xFF;
            return BitConverter.ToInt64(integer, 0);
        }

        private void Execute(string sql, Dictionary<string, object> values, bool schemaOnly, bool inProcedure)
        {
            // SET options are removed rather than applied, and + next to a string literal is
            // rewritten to ||, since SQLite has no SET statement and treats + as numeric.
            sql = Regex.Replace(sql, @"\bSET\s+\w+\s+(ON|OFF)\b\s*;?", "", RegexOptions.IgnoreCase);
            sql = Regex.Replace(Regex.Replace(sql, @"'\s*\+", "' ||"), @"\+\s*'", "|| '");
            byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
            try
            {
                using (SqliteCommand cmd = new SqliteCommand(sql, db))
                {
                    if (values != null)
                    {
                        foreach (KeyValuePair<string, object> value in values)
                            cmd.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
                    }
                    using (SqliteDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.FieldCount > 0)
                        {
                            DataTable schema = reader.GetSchemaTable();
                            List<object[]> rows = new List<object[]>();
                            while (!schemaOnly && reader.Read())
                            {
                                object[] row = new object[reader.FieldCount];
                                reader.GetValues(row);
                                rows.Add(row);
                            }
                            Results(schema, rows, schemaOnly);
                            Done(done, 0x11, rows.Count);
                            if (!reader.NextResult())
                                break;
                        }
                        Done(done, reader.RecordsAffected >= 0 ? (ushort)0x10 : (ushort)0, Math.Max(reader.RecordsAffected, 0));
                    }
                }
            }
            catch (SqliteException ex)
            {
                Error(ex.Message);
                return;
            }
            if (inProcedure)
            {
                // The return status is always 0 and no output parameter values come back. SQL
                // Server sends the procedure's RETURN value and its OUTPUT parameters.
                w.Write((byte)0x79);
                w.Write(0);
                Done(0xFE, 0, 0);
            }
        }

        private void Results(DataTable schema, List<object[]> rows, bool browse)
        {
            Column[] columns = new Column[schema.Rows.Count];
            for (int i = 0; i < columns.Length; i++)
            {
                DataRow info = schema.Rows[i];
                Column column = columns[i] = new Column();
                column.Name = (string)info["ColumnName"];
                column.BaseName = info["BaseColumnName"] as string;
                column.Table = info["BaseTableName"] as string;
                string type = ((string)info["DataTypeName"]).ToLowerInvariant();
                bool key = info["IsKey"] as bool? == true;
                column.Flags = (ushort)(key && type == "integer" ? 0x11 : 0x09);
                column.Status = (byte)(string.IsNullOrEmpty(column.BaseName) ? 0x04 : (key ? 0x08 : 0) | (column.BaseName != column.Name ? 0x20 : 0));
                // Declared types outside the integer, bit and floating or decimal names are all
                // reported as nvarchar of 4000 characters. Decimal and money are reported as
                // float, unlike SQL Server, which reports the declared type.
                if (type.Contains("int"))
                    column.Type = 0x26;
                else if (type == "bit")
                    column.Type = 0x68;
                else if (Regex.IsMatch(type, "float|real|double|decimal|numeric|money"))
                    column.Type = 0x6D;
                else
                    column.Type = 0xE7;
                column.Size = (byte)(column.Type == 0x68 ? 1 : column.Type == 0x26 && !type.Contains("bigint") ? 4 : 8);
                foreach (object[] row in rows)
                {
                    if (column.Size == 4 && row[i] is long && ((long)row[i] > int.MaxValue || (long)row[i] < int.MinValue))
                        column.Size = 8;
                }
            }

            w.Write((byte)0x81);
            w.Write((ushort)columns.Length);
            foreach (Column column in columns)
            {
                w.Write(0);
                w.Write(column.Flags);
                w.Write(column.Type);
                if (column.Type == 0xE7)
                {
                    w.Write((ushort)8000);
                    w.Write(Collation);
                }
                else
                {
                    w.Write(column.Size);
                }
                BVarChar(w, column.Name);
            }

            if (browse)
            {
                string table = columns.Length > 0 ? columns[0].Table ?? "" : "";
                Sized(0xA4, x => { x.Write((byte)2); UsVarChar(x, "main"); UsVarChar(x, table); });
                Sized(0xA5, x =>
                {
                    for (int i = 0; i < columns.Length; i++)
                    {
                        x.Write((byte)(i + 1));
                        x.Write((byte)(columns[i].Status == 0x04 ? 0 : 1));
                        x.Write(columns[i].Status);
                        if ((columns[i].Status & 0x20) != 0)
                            BVarChar(x, columns[i].BaseName);
                    }
                });
            }

            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < columns.Length; i++)
                {
                    object value = row[i];
                    if (columns[i].Type == 0xE7)
                    {
                        byte[] text = value is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, CultureInfo.InvariantCulture));
                        w.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        if (text != null)
                            w.Write(text);
                        continue;
                    }
                    if (value is DBNull)
                    {
                        w.Write((byte)0);
                        continue;
                    }
                    w.Write(columns[i].Size);
                    if (columns[i].Type == 0x68)
                        w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0);
                    else if (columns[i].Type == 0x6D)
                        w.Write(Convert.ToDouble(value, CultureInfo.InvariantCulture));
                    else if (columns[i].Size == 4)
                        w.Write(Convert.ToInt32(value, CultureInfo.InvariantCulture));
                    else
                        w.Write(Convert.ToInt64(value, CultureInfo.InvariantCulture));
                }
            }
        }

        private void Error(string message)
        {
            Console.WriteLine(message);
            Sized(0xAA, x =>
            {
                // Every failure is reported with the same number, state and severity, where SQL
                // Server gives each error its own number.
                x.Write(50000);
                x.Write((byte)1);
                x.Write((byte)16);
                UsVarChar(x, message);
                BVarChar(x, "127.0.0.1");
                BVarChar(x, "");
                x.Write(1);
            });
            Done(0xFD, 0x02, 0);
        }

        private void Done(byte token, ushort status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(count);
        }

        private void Sized(byte token, Action<BinaryWriter> body)
        {
            MemoryStream data = new MemoryStream();
            body(new BinaryWriter(data));
            w.Write(token);
            w.Write((ushort)data.Length);
            w.Write(data.ToArray());
        }

        private static void BVarChar(BinaryWriter x, string s)
        {
            x.Write((byte)s.Length);
            x.Write(Encoding.Unicode.GetBytes(s));
        }

        private static void UsVarChar(BinaryWriter x, string s)
        {
            x.Write((ushort)s.Length);
            x.Write(Encoding.Unicode.GetBytes(s));
        }
    }
}
