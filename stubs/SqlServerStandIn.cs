// Stand-in for Microsoft SQL Server: listens on 127.0.0.1:1433 (or --port=N), speaks enough TDS for Mono's
// SqlClient and runs the T-SQL on one in-memory SQLite database. Arguments: the scripts to load (split at GO lines).
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

class SqlServerStandIn
{
    static readonly SqliteConnection Db = new SqliteConnection("Data Source=:memory:");
    static readonly Dictionary<string, (string[] Args, string Body)> Procs = new(StringComparer.OrdinalIgnoreCase);
    static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0x34 };
    static readonly string[] Starts = { "select", "insert", "update", "delete", "declare", "set", "exec", "execute", "create", "drop", "truncate" };
    const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    MemoryStream o = new();
    BinaryWriter w;
    bool fmtOnly;
    string bulkTable;

    SqlServerStandIn() { w = new BinaryWriter(o, Encoding.Unicode); }

    static void Main(string[] args)
    {
        int port = 1433;
        Db.Open();
        // Here getdate returns text, while SQL Server returns a datetime value.
        Db.CreateFunction("getdate", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
        Db.CreateFunction("str", (double? v) => v == null ? null : Math.Round(v.Value, MidpointRounding.AwayFromZero).ToString("0") is var s && s.Length > 10 ? "**********" : s.PadLeft(10));
        foreach (var a in args)
        {
            if (a.StartsWith("--port=")) port = int.Parse(a[7..]);
            else foreach (var batch in Regex.Split(File.ReadAllText(a), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                new SqlServerStandIn().Run(batch, Vars());
        }
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("listening on 127.0.0.1:" + port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new SqlServerStandIn().Serve(client.GetStream())).Start();
        }
    }

    static Dictionary<string, object> Vars() => new(StringComparer.OrdinalIgnoreCase);

    void Serve(NetworkStream s)
    {
        var r = new BinaryReader(s);
        for (byte id = 1; ; id++)
        {
            var msg = new MemoryStream();
            byte[] h;
            do
            {
                h = r.ReadBytes(8);
                if (h.Length < 8) return;
                msg.Write(r.ReadBytes((h[2] << 8 | h[3]) - 8));
            } while ((h[1] & 1) == 0);
            var p = new BinaryReader(new MemoryStream(msg.ToArray()), Encoding.Unicode);
            // The lock runs one request at a time across all connections, while SQL Server serves
            // connections concurrently.
            lock (Db) Answer(h[0], p);
            var d = o.ToArray();
            o.SetLength(0);
            for (int i = 0; i == 0 || i < d.Length; i += 4088)
            {
                int n = Math.Min(4088, d.Length - i);
                s.Write(new byte[] { 4, (byte)(i + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, id, 0 });
                s.Write(d, i, n);
            }
        }
    }

    void Answer(byte type, BinaryReader p)
    {
        if (type == 0x12) // prelogin: version, and encryption not supported
        {
            w.Write(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
            return;
        }
        // Any login name and password are accepted here, while SQL Server checks them and can
        // refuse the login.
        if (type == 0x10) // login: collation, login ack
        {
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 }); w.Write(Collation); w.Write((byte)0);
            w.Write((byte)0xAD); w.Write((short)(10 + 2 * 4)); w.Write(new byte[] { 1, 0x74, 0, 0, 4, 4 }); w.Write("stub".ToCharArray()); w.Write(0x10000000);
            Done(0, 0);
            return;
        }
        if (type == 0x06) { Done(0x20, 0); return; }
        try
        {
            if (type == 0x07) { Bulk(p); return; }
            p.ReadBytes(p.ReadInt32() - 4); // ALL_HEADERS
            var vars = Vars();
            string sql;
            if (type == 0x03) // sp_executesql: statement, parameter list, then the values
            {
                p.ReadBytes(6);
                sql = (string)Param(p).Value;
                Param(p);
                while (p.BaseStream.Position < p.BaseStream.Length) { var (name, v) = Param(p); vars[name] = v; }
            }
            else sql = new string(p.ReadChars((int)(p.BaseStream.Length - p.BaseStream.Position) / 2));
            var bulk = Regex.Match(sql, @"^\s*insert\s+bulk\s+(\S+)", I);
            if (bulk.Success) bulkTable = Name(bulk.Groups[1].Value);
            else Run(sql, vars);
            Done(0, 0);
        }
        catch (Exception e)
        {
            var m = e.Message;
            Console.Error.WriteLine(m);
            // Every failure is reported as error number 50000 with the exception's text, while SQL
            // Server gives each error its own number.
            w.Write((byte)0xAA); w.Write((short)(14 + 2 * m.Length)); w.Write(50000); w.Write(new byte[] { 1, 16 });
            w.Write((short)m.Length); w.Write(m.ToCharArray()); w.Write((short)0); w.Write(1);
            Done(2, 0);
        }
    }

    (string Name, object Value) Param(BinaryReader p)
    {
        var name = new string(p.ReadChars(p.ReadByte()));
        p.ReadByte();
        return (name, Value(p, TypeInfo(p)));
    }

    static int TypeInfo(BinaryReader p)
    {
        int t = p.ReadByte();
        p.ReadBytes(t == 0xE7 ? 7 : 1);
        return t;
    }

    static object Value(BinaryReader p, int t)
    {
        if (t == 0xE7)
        {
            int n = p.ReadUInt16();
            return n == 0xFFFF ? null : Encoding.Unicode.GetString(p.ReadBytes(n));
        }
        int len = p.ReadByte();
        if (len == 0) return null;
        if (t == 0x6D) return len == 4 ? p.ReadSingle() : p.ReadDouble();
        return len == 1 ? p.ReadByte() : len == 2 ? p.ReadInt16() : len == 4 ? p.ReadInt32() : p.ReadInt64();
    }

    // The rows of a SqlBulkCopy, after "insert bulk" named the table.
    void Bulk(BinaryReader p)
    {
        p.ReadByte();
        var types = new int[p.ReadUInt16()];
        var names = new string[types.Length];
        for (int i = 0; i < types.Length; i++)
        {
            p.ReadBytes(6);
            types[i] = TypeInfo(p);
            names[i] = "[" + new string(p.ReadChars(p.ReadByte())) + "]";
        }
        var sql = "insert into " + bulkTable + " (" + string.Join(",", names) + ") values (" + string.Join(",", names.Select((n, i) => "@p" + i)) + ")";
        long count = 0;
        for (; p.ReadByte() == 0xD1; count++)
        {
            var vars = Vars();
            for (int i = 0; i < types.Length; i++) vars["@p" + i] = Value(p, types[i]);
            Command(sql, vars).ExecuteNonQuery();
        }
        Done(0x10, count);
    }

    void Done(int status, long count)
    {
        w.Write((byte)0xFD); w.Write((short)status); w.Write((short)0); w.Write(count);
    }

    static string Name(string s)
    {
        s = Regex.Replace(s, @"N?'|[\[\]]", "");
        return s.Substring(s.LastIndexOf('.') + 1);
    }

    // Runs a T-SQL batch statement by statement; each statement that gives columns sends a result set.
    void Run(string sql, Dictionary<string, object> vars)
    {
        var proc = Regex.Match(sql, @"^(?:\s|--[^\n]*)*create\s+proc(?:edure)?\s+(\S+)(.*?)\bas\b(.*)$", I);
        if (proc.Success)
        {
            Procs[Name(proc.Groups[1].Value)] = (Regex.Matches(proc.Groups[2].Value, @"@\w+").Select(m => m.Value).ToArray(), proc.Groups[3].Value);
            return;
        }
        foreach (var statement in Split(sql))
        {
            var m = Regex.Match(statement, @"^\s*(\w+)\s*(.*?)\s*$", I);
            var rest = m.Groups[2].Value;
            switch (m.Groups[1].Value.ToLower())
            {
                case "": break;
                case "declare":
                    foreach (Match v in Regex.Matches(rest, @"@\w+")) vars[v.Value] = null;
                    break;
                case "set":
                    var set = Regex.Match(rest, @"^(@\w+)\s*=(.*)$", I);
                    if (set.Success) vars[set.Groups[1].Value] = Command("select " + set.Groups[2].Value, vars).ExecuteScalar();
                    else if (Regex.IsMatch(rest, @"^fmtonly\s+o", I)) fmtOnly = Regex.IsMatch(rest, "on$", I);
                    break;
                case "exec":
                case "execute":
                    var exec = Regex.Match(rest, @"^(\S+)\s*(.*)$", I);
                    var name = Name(exec.Groups[1].Value);
                    var args = exec.Groups[2].Value;
                    if (name == "sp_tablecollations_100")
                    {
                        var table = Vars();
                        table["@t"] = Name(args);
                        // Collation names come back as null here, while SQL Server reports each
                        // column's collation.
                        Result(Command("select cid as colid, name, null as tds_collation_100, null as collation_name from pragma_table_info(@t)", table));
                        break;
                    }
                    var scope = Vars();
                    // Parameters left out of exec become null here, while SQL Server applies
                    // declared defaults and rejects a missing required parameter.
                    foreach (var a in Procs[name].Args) scope[a] = null;
                    foreach (Match a in Regex.Matches(args, @"(@\w+)\s*=\s*([^,]+)"))
                        scope[a.Groups[1].Value] = Command("select " + a.Groups[2].Value, vars).ExecuteScalar();
                    Run(Procs[name].Body, scope);
                    break;
                default:
                    Result(Command(statement, vars));
                    break;
            }
        }
    }

    // Statements start at a keyword outside brackets, but for insert ... select, update ... set and union select.
    static IEnumerable<string> Split(string sql)
    {
        int depth = 0, start = 0;
        string first = null, previous = null;
        bool joined = false;
        foreach (Match t in Regex.Matches(sql, @"'(?:[^']|'')*'|\[[^\]]*\]|--[^\n]*|[@\w]+|\S"))
        {
            var word = t.Value.ToLower();
            if (word == "(") depth++;
            else if (word == ")") depth--;
            else if (depth == 0 && first != null && (word == ";" || Starts.Contains(word)))
            {
                bool join = word == "select" && (previous == "union" || previous == "all" || first == "insert" && !joined)
                    || word == "set" && first == "update" && !joined;
                if (join) joined = true;
                else
                {
                    yield return sql[start..t.Index];
                    start = t.Index + (word == ";" ? 1 : 0);
                    first = null;
                    joined = false;
                }
            }
            if (word == "values") joined = true;
            if (first == null && word != ";") first = word;
            previous = word;
        }
        yield return sql[start..];
    }

    // T-SQL to SQLite: no dbo., no N'', + next to a string joins strings, @@trancount is 0.
    static SqliteCommand Command(string sql, Dictionary<string, object> vars)
    {
        var c = Db.CreateCommand();
        c.CommandText = Regex.Replace(sql, @"(\[dbo\]|\bdbo)\.|\bN(?=')|@@trancount|'\s*\+|\+(?=\s*N?')", m =>
            m.Value.StartsWith("@") ? "0" : m.Value.StartsWith("'") ? "'||" : m.Value == "+" ? "||" : "", I);
        foreach (Match m in Regex.Matches(c.CommandText, @"(?<!@)@\w+"))
            if (!c.Parameters.Contains(m.Value)) c.Parameters.AddWithValue(m.Value, vars.GetValueOrDefault(m.Value) ?? DBNull.Value);
        return c;
    }

    void Result(SqliteCommand c)
    {
        using var r = c.ExecuteReader();
        if (r.FieldCount == 0) return;
        var types = new (byte, byte)[r.FieldCount];
        w.Write((byte)0x81); w.Write((short)types.Length);
        for (int i = 0; i < types.Length; i++)
        {
            var l = r.GetDataTypeName(i).ToLower();
            types[i] = Regex.IsMatch(l, "real|float|doub") ? ((byte)0x6D, (byte)8)
                : l.Contains("int") ? ((byte)0x26, (byte)(l == "int" ? 4 : 8)) : ((byte)0xE7, (byte)0);
            w.Write(0); w.Write((short)1); w.Write(types[i].Item1);
            if (types[i].Item2 > 0) w.Write(types[i].Item2);
            else { w.Write((short)8000); w.Write(Collation); }
            w.Write((byte)r.GetName(i).Length); w.Write(r.GetName(i).ToCharArray());
        }
        long count = 0;
        for (; !fmtOnly && r.Read(); count++)
        {
            w.Write((byte)0xD1);
            for (int i = 0; i < types.Length; i++)
            {
                var (t, n) = types[i];
                var v = r.GetValue(i);
                if (t == 0xE7)
                {
                    var b = v is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ushort)(b == null ? 0xFFFF : b.Length));
                    if (b != null) w.Write(b);
                }
                else if (v is DBNull) w.Write((byte)0);
                else
                {
                    w.Write(n);
                    if (t == 0x6D) w.Write(Convert.ToDouble(v));
                    else if (n == 4) w.Write(Convert.ToInt32(v));
                    else w.Write(Convert.ToInt64(v));
                }
            }
        }
        Done(0x11, count);
    }
}
