// Stand-in for Microsoft SQL Server, which no registry serves: a small TDS 7.4 server for
// System.Data.SqlClient that hands all storage and queries on to SQLite. It answers PRELOGIN
// (no encryption), LOGIN7 (any login), SQL batches, RPC (sp_executesql and stored procedures) and
// SqlBulkCopy, translating the T-SQL it is sent into SQLite. It keeps its data in a SQLite file
// and runs the schema when that file is new. Usage: SqlServer.exe <port> <database file> <schema>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

class SqlServer
{
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
    const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    static SqliteConnection db;

    class Column { public string Name; public byte Type; public int Length; }

    Stream stream;
    MemoryStream reply = new MemoryStream();
    BinaryWriter w;
    bool formatOnly;
    string bulkTable;

    SqlServer(Stream stream) { this.stream = stream; w = new BinaryWriter(reply, Encoding.Unicode); }

    static void Main(string[] args)
    {
        bool fresh = !File.Exists(args[1]);
        db = new SqliteConnection("Data Source=" + args[1]);
        db.Open();
        new SqliteCommand("CREATE TABLE IF NOT EXISTS sys_procedures (name TEXT PRIMARY KEY, body TEXT);" +
            "CREATE TEMP VIEW sys_tables AS SELECT name AS Name, name AS Object_ID FROM sqlite_master WHERE type = 'table'", db).ExecuteNonQuery();
        if (fresh)
            foreach (string batch in Regex.Split(File.ReadAllText(args[2]), @"^\s*GO\s*$", RegexOptions.Multiline | I))
                new SqlServer(Stream.Null).Batch(batch, new Dictionary<string, object>(), false);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
        listener.Start();
        Console.Error.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + args[0]);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            new Thread(() => { try { new SqlServer(client.GetStream()).Serve(); } catch (IOException) { } finally { client.Close(); } }).Start();
        }
    }

    void Serve()
    {
        while (true)
        {
            var message = new MemoryStream();
            byte type, status;
            do
            {
                byte[] header = ReadBytes(8);
                type = header[0];
                status = header[1];
                int length = (header[2] << 8 | header[3]) - 8;
                message.Write(ReadBytes(length), 0, length);
            } while ((status & 1) == 0);
            var r = new BinaryReader(new MemoryStream(message.ToArray()), Encoding.Unicode);
            bool rpc = type == 3;
            // Every request of every connection runs under this one lock, so no two requests ever
            // overlap, where SQL Server runs its sessions side by side.
            lock (db)
            {
                try
                {
                    // An attention packet only gets a DONE back: each request has already run to
                    // its end before the next packet is read, so nothing is cancelled as SQL
                    // Server would cancel the running request.
                    if (type == 18)
                        w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    else if (type == 16)
                        Login();
                    else if (type == 1)
                    {
                        r.ReadBytes(r.ReadInt32() - 4);
                        Batch(Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position))), new Dictionary<string, object>(), false);
                    }
                    else if (rpc)
                        Rpc(r);
                    else if (type == 7)
                        BulkLoad(r);
                    else if (type == 6)
                        Done(0xFD, 0x20, 0, 0);
                }
                catch (Exception ex)
                {
                    // Any failure becomes one error message with the same fixed number, state and
                    // class whatever went wrong, unlike SQL Server, which reports each error under
                    // its own number; the rest of the batch is not run.
                    Token(0xAA, t => { t.Write(50000); t.Write((byte)1); t.Write((byte)16); t.Write((ushort)ex.Message.Length); t.Write(ex.Message.ToCharArray()); t.Write((byte)0); t.Write((byte)0); t.Write(1); });
                    Done(rpc ? 0xFE : 0xFD, 2, 0, 0);
                }
            }
            Send();
        }
    }

    byte[] ReadBytes(int count)
    {
        byte[] buffer = new byte[count];
        for (int read = 0, n; read < count; read += n)
            if ((n = stream.Read(buffer, read, count - read)) == 0)
                throw new IOException("closed");
        return buffer;
    }

    void Send()
    {
        byte[] data = reply.ToArray();
        reply.SetLength(0);
        int offset = 0, number = 1;
        do
        {
            int length = Math.Min(4088, data.Length - offset);
            byte[] packet = new byte[length + 8];
            packet[0] = 4;
            packet[1] = (byte)(offset + length == data.Length ? 1 : 0);
            packet[2] = (byte)((length + 8) >> 8);
            packet[3] = (byte)(length + 8);
            packet[6] = (byte)number++;
            Array.Copy(data, offset, packet, 8, length);
            stream.Write(packet, 0, packet.Length);
            offset += length;
        } while (offset < data.Length);
    }

    void Token(byte token, Action<BinaryWriter> body)
    {
        var buffer = new MemoryStream();
        body(new BinaryWriter(buffer, Encoding.Unicode));
        w.Write(token);
        w.Write((ushort)buffer.Length);
        w.Write(buffer.ToArray());
    }

    void Done(int token, int status, int command, long count)
    {
        w.Write((byte)token);
        w.Write((ushort)status);
        w.Write((ushort)command);
        w.Write(count);
    }

    void Login()
    {
        // The login packet is never read: no user or password is checked and the database it names
        // is ignored, since one SQLite file serves every connection.
        Token(0xE3, t => { t.Write((byte)1); t.Write((byte)3); t.Write("WPT".ToCharArray()); t.Write((byte)0); });
        Token(0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
        Token(0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); t.Write((byte)10); t.Write("SQL Server".ToCharArray()); t.Write(new byte[] { 16, 0, 0, 0 }); });
        Done(0xFD, 0, 0, 0);
    }

    // A remote procedure call: sp_executesql (procedure ID 10) or a stored procedure by name.
    void Rpc(BinaryReader r)
    {
        r.ReadBytes(r.ReadInt32() - 4);
        int nameLength = r.ReadUInt16();
        string name = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(r.ReadChars(nameLength));
        r.ReadUInt16();
        var parameters = new Dictionary<string, object>();
        object statement = null;
        while (r.BaseStream.Position < r.BaseStream.Length)
        {
            string parameter = new string(r.ReadChars(r.ReadByte()));
            r.ReadByte();
            object value = ReadValue(r, ReadType(r));
            parameters[parameter] = value;
            statement = statement ?? value;
        }
        if (name == "sp_executesql")
            Batch((string)statement, parameters, true);
        else
        {
            object body = new SqliteCommand("SELECT body FROM sys_procedures WHERE name = @name", db) { Parameters = { new SqliteParameter("@name", ObjectName(name)) } }.ExecuteScalar();
            if (body == null)
                throw new Exception("Could not find stored procedure '" + name + "'.");
            // Parameters are bound by name into the text after the first AS, so a parameter the
            // caller leaves out is NULL whatever default the procedure declares, and no return
            // status or output values follow the procedure as SQL Server sends them.
            Batch(Regex.Match((string)body, @"\bAS\b(.*)$", I).Groups[1].Value, parameters, true);
        }
    }

    // SqlBulkCopy's rows, after its "insert bulk" batch named the table: COLMETADATA, ROWs, DONE.
    void BulkLoad(BinaryReader r)
    {
        r.ReadByte();
        var columns = new Column[r.ReadUInt16()];
        for (int i = 0; i < columns.Length; i++)
        {
            r.ReadBytes(6);
            columns[i] = ReadType(r);
            columns[i].Name = new string(r.ReadChars(r.ReadByte()));
        }
        var insert = new SqliteCommand(string.Format("INSERT INTO [{0}] ([{1}]) VALUES (@p{2})", bulkTable,
            string.Join("], [", columns.Select(c => c.Name)), string.Join(", @p", Enumerable.Range(0, columns.Length))), db);
        int count = 0;
        using (SqliteTransaction transaction = db.BeginTransaction())
        {
            for (; r.ReadByte() == 0xD1; count++)
            {
                insert.Parameters.Clear();
                for (int i = 0; i < columns.Length; i++)
                    insert.Parameters.AddWithValue("@p" + i, ReadValue(r, columns[i]));
                insert.ExecuteNonQuery();
            }
            transaction.Commit();
        }
        Done(0xFD, 0x10, 0, count);
    }

    static Column ReadType(BinaryReader r)
    {
        var column = new Column { Type = r.ReadByte() };
        if (column.Type == 0xE7 || column.Type == 0xA7)
        {
            column.Length = r.ReadUInt16();
            r.ReadBytes(5);
        }
        else if (column.Type == 0x26 || column.Type == 0x68 || column.Type == 0x6D || column.Type == 0x6F)
            column.Length = r.ReadByte();
        else
            throw new NotSupportedException("TDS type 0x" + column.Type.ToString("X2") + " is not supported.");
        return column;
    }

    // Reads one value of a TYPE_INFO as SQLite stores it: long, double, string, or null.
    static object ReadValue(BinaryReader r, Column column)
    {
        if (column.Type == 0xE7 || column.Type == 0xA7)
        {
            int size = r.ReadUInt16();
            if (size == 0xFFFF) return null;
            byte[] text = r.ReadBytes(size);
            return column.Type == 0xE7 ? Encoding.Unicode.GetString(text) : Encoding.GetEncoding(1252).GetString(text);
        }
        byte[] b = r.ReadBytes(r.ReadByte());
        if (b.Length == 0) return null;
        switch (column.Type)
        {
            case 0x26: return b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : BitConverter.ToInt64(b, 0);
            case 0x68: return b[0] != 0 ? 1 : 0;
            case 0x6D: return b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
            default:
                DateTime date = b.Length == 4
                    ? new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                    : new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) / 0.3));
                return date.ToString(DateFormat, CultureInfo.InvariantCulture);
        }
    }

    // Runs a T-SQL batch statement by statement, IF [NOT] EXISTS … ELSE … included.
    void Batch(string sql, Dictionary<string, object> parameters, bool rpc)
    {
        List<string> statements = Split(sql);
        for (int i = 0; i < statements.Count; i++)
        {
            string statement = statements[i], keyword = Regex.Match(statement, @"^\w+").Value.ToUpperInvariant();
            if (keyword == "IF")
            {
                bool condition = Convert.ToInt64(Command("SELECT " + Translate(statement.Substring(2)), parameters).ExecuteScalar()) != 0;
                if (!condition)
                    i++;
                else if (i + 2 < statements.Count && Regex.IsMatch(statements[i + 2], @"^ELSE$", I))
                    statements.RemoveRange(i + 2, Math.Min(2, statements.Count - i - 2));
            }
            else if (keyword == "SET")
                formatOnly = Regex.IsMatch(statement, @"^SET\s+FMTONLY\s+ON", I) || (formatOnly && !Regex.IsMatch(statement, @"^SET\s+FMTONLY\s", I));
            else if (keyword == "CREATE" && Regex.IsMatch(statement, @"^CREATE\s+PROC", I))
                new SqliteCommand("INSERT OR REPLACE INTO sys_procedures VALUES (@name, @body)", db) { Parameters = {
                    new SqliteParameter("@name", ObjectName(Regex.Match(statement, @"^CREATE\s+PROC\w*\s+(\S+)", I).Groups[1].Value)),
                    new SqliteParameter("@body", statement) } }.ExecuteNonQuery();
            else if (Regex.IsMatch(statement, @"^INSERT\s+BULK\s", I))
                bulkTable = ObjectName(Regex.Match(statement, @"^INSERT\s+BULK\s+([^\s(]+)", I).Groups[1].Value);
            else if (keyword == "EXEC" && Regex.IsMatch(statement, @"sp_tablecollations_100", I))
                Execute("SELECT cid + 1 AS colid, name, NULL AS tds_collation_100, NULL AS collation_name FROM pragma_table_info(@table)", keyword,
                    new Dictionary<string, object> { { "@table", ObjectName(Regex.Match(statement, @"N'([^']*)'", I).Groups[1].Value) } }, rpc);
            else if (keyword != "ELSE")
                Execute(Translate(statement), keyword, parameters, rpc);
        }
        Done(rpc ? 0xFE : 0xFD, 0, 0, 0);
    }

    void Execute(string sql, string keyword, Dictionary<string, object> parameters, bool rpc)
    {
        string column = null;
        // The IDENTITY seed and increment are dropped: the trigger below gives the highest value
        // plus one, starting at 1, so a number freed by deleting the highest row is handed out
        // again, which SQL Server's identity does not do.
        sql = Regex.Replace(sql, @"(\[?\w+\]?)\s+\[?int\]?\s+IDENTITY\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+NOT\s+NULL)?", m => (column = m.Groups[1].Value) + " int", I);
        using (SqliteDataReader reader = Command(sql, parameters).ExecuteReader())
        {
            if (reader.FieldCount > 0)
                Results(reader, rpc);
            else if (keyword == "INSERT" || keyword == "UPDATE" || keyword == "DELETE")
                Done(rpc ? 0xFF : 0xFD, 0x11, 0, reader.RecordsAffected);
        }
        // SQLite numbers only an INTEGER PRIMARY KEY by itself: a trigger numbers an IDENTITY column.
        if (column != null)
            new SqliteCommand(string.Format("CREATE TRIGGER [{0}_identity] AFTER INSERT ON [{0}] WHEN NEW.{1} IS NULL BEGIN UPDATE [{0}] SET {1} = (SELECT IFNULL(MAX({1}), 0) + 1 FROM [{0}]) WHERE rowid = NEW.rowid; END",
                ObjectName(Regex.Match(sql, @"^CREATE\s+TABLE\s+(\S+?)\s*\(", I).Groups[1].Value), column), db).ExecuteNonQuery();
    }

    SqliteCommand Command(string sql, Dictionary<string, object> parameters)
    {
        var command = new SqliteCommand(sql, db);
        foreach (var parameter in parameters)
            if (parameter.Key != "" && Regex.IsMatch(sql, Regex.Escape(parameter.Key) + @"\b", I))
                command.Parameters.AddWithValue(parameter.Key, parameter.Value);
        return command;
    }

    // A result set: COLMETADATA typed from the declared column types (or, for expressions, the
    // values), then a ROW for each row, unless SET FMTONLY ON asked for the metadata alone.
    void Results(SqliteDataReader reader, bool rpc)
    {
        var rows = new List<object[]>();
        while (!formatOnly && reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        var columns = new Column[reader.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)columns.Length);
        for (int i = 0; i < columns.Length; i++)
        {
            string type = reader.GetDataTypeName(i).ToLowerInvariant();
            object sample = rows.Select(row => row[i]).FirstOrDefault(v => !(v is DBNull));
            // Unlike SQL Server, which knows each column's type, an expression column here takes
            // its type from its first non-null value, and it is sent as text when every value is
            // null; every text column is announced with the same maximum length, whatever length
            // the table declares.
            columns[i] = type.Contains("bigint") || type == "" && sample is long ? new Column { Type = 0x26, Length = 8 }
                : type.Contains("int") ? new Column { Type = 0x26, Length = 4 }
                : type.Contains("float") || type.Contains("real") || type == "" && sample is double ? new Column { Type = 0x6D, Length = 8 }
                : type.Contains("bit") ? new Column { Type = 0x68, Length = 1 }
                : type.Contains("date") ? new Column { Type = 0x6F, Length = 8 }
                : new Column { Type = 0xE7, Length = 8000 };
            w.Write(0);
            w.Write((ushort)9);
            w.Write(columns[i].Type);
            if (columns[i].Type == 0xE7)
            {
                w.Write((ushort)8000);
                w.Write(Collation);
            }
            else
                w.Write((byte)columns[i].Length);
            w.Write((byte)reader.GetName(i).Length);
            w.Write(reader.GetName(i).ToCharArray());
        }
        foreach (object[] row in rows)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < columns.Length; i++)
                WriteValue(columns[i], row[i]);
        }
        Done(rpc ? 0xFF : 0xFD, 0x11, 0xC1, rows.Count);
    }

    void WriteValue(Column column, object value)
    {
        if (value is DBNull && column.Type == 0xE7)
            w.Write((ushort)0xFFFF);
        else if (value is DBNull)
            w.Write((byte)0);
        else if (column.Type == 0x26)
        {
            w.Write((byte)column.Length);
            w.Write(column.Length == 4 ? BitConverter.GetBytes(Convert.ToInt32(value)) : BitConverter.GetBytes(Convert.ToInt64(value)));
        }
        else if (column.Type == 0x6D)
        {
            w.Write((byte)8);
            w.Write(Convert.ToDouble(value));
        }
        else if (column.Type == 0x68)
            w.Write(new byte[] { 1, (byte)(Convert.ToBoolean(value) ? 1 : 0) });
        else if (column.Type == 0x6F)
        {
            DateTime date = value is DateTime ? (DateTime)value : DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            w.Write((byte)8);
            w.Write((date.Date - new DateTime(1900, 1, 1)).Days);
            w.Write((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
        }
        else
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            w.Write((ushort)(text.Length * 2));
            w.Write(text.ToCharArray());
        }
    }

    // Splits a batch into statements at ';' and at each statement keyword outside parentheses,
    // strings and brackets; a CREATE PROCEDURE takes the rest of the batch as its body.
    static List<string> Split(string sql)
    {
        var statements = new List<string>();
        var current = new StringBuilder();
        int depth = 0;
        string previous = "";
        foreach (Match token in Regex.Matches(sql, @"'(?:[^']|'')*'|\[[^\]]*\]|--[^\n]*|[\w@.]+|\s+|.", I))
        {
            string word = token.Value.ToUpperInvariant(), start = current.ToString().TrimStart().ToUpperInvariant();
            depth += word == "(" ? 1 : word == ")" ? -1 : 0;
            bool keyword = depth == 0 && Regex.IsMatch(word, @"^(SELECT|INSERT|UPDATE|DELETE|CREATE|DROP|IF|ELSE|SET|EXEC|EXECUTE)$")
                && !(word == "SELECT" && (Regex.IsMatch(start, @"^(INSERT|CREATE)\b") || previous == "UNION" || previous == "ALL"))
                && !(word == "SET" && start.StartsWith("UPDATE"));
            if ((keyword || word == ";") && !Regex.IsMatch(start, @"^CREATE\s+PROC") && start.Trim() != "")
            {
                statements.Add(current.ToString().Trim());
                current.Clear();
            }
            if (word != ";" || Regex.IsMatch(start, @"^CREATE\s+PROC"))
                current.Append(token.Value);
            if (word.Trim() != "") previous = word;
        }
        if (current.ToString().Trim() != "")
            statements.Add(current.ToString().Trim());
        return statements;
    }

    // T-SQL into SQLite: N'' literals, dbo., @@trancount, getdate(), sys.tables and Object_ID(),
    // TOP n, and the CREATE TABLE options SQLite lacks.
    static string Translate(string sql)
    {
        sql = Regex.Replace(sql, @"\bN'", "'");
        sql = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.", "", I);
        // @@trancount always reads 0 here, whatever transactions are open.
        sql = Regex.Replace(sql, @"@@trancount", "0", I);
        sql = Regex.Replace(sql, @"\bgetdate\(\)", "strftime('%Y-%m-%d %H:%M:%f', 'now', 'localtime')", I);
        sql = Regex.Replace(sql, @"\bsys\.tables\b", "sys_tables", I);
        sql = Regex.Replace(sql, @"\bObject_ID\s*\(", "(", I);
        sql = Regex.Replace(sql, @"\b(NON)?CLUSTERED\b|\bWITH\s*\([^()]*\)|\bON\s+\[PRIMARY\]", "", I);
        Match top = Regex.Match(sql, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", I);
        return top.Success ? "SELECT" + sql.Substring(top.Length) + " LIMIT " + top.Groups[1].Value : sql;
    }

    static string ObjectName(string name)
    {
        // Schema and database prefixes and letter case are dropped, so tables of the same name
        // under different schemas meet in one table, which SQL Server keeps apart.
        return Regex.Replace(name.Split('.').Last(), @"[\[\]]", "").ToLowerInvariant();
    }
}
