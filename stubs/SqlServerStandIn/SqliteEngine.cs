// SQL Server stand-in (not SQL Server): runs each batch in one in-memory SQLite database and keeps
// the catalogue that SQL Server would hold for the procedures created through it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// One result set of a batch: column names and .NET types as SQLite's reader gives them, and
    /// the rows.
    /// </summary>
    public class ResultSet
    {
        public ResultSet(int fieldCount)
        {
            Names = new string[fieldCount];
            Types = new Type[fieldCount];
            Rows = new List<object[]>();
        }

        public string[] Names { get; private set; }
        public Type[] Types { get; private set; }
        public List<object[]> Rows { get; private set; }
    }

    /// <summary>
    /// A created procedure: its body and each parameter's default value, in declared order.
    /// </summary>
    public class Procedure
    {
        public Procedure(string body)
        {
            Body = body;
            Defaults = new List<KeyValuePair<string, object>>();
        }

        public string Body { get; private set; }
        public List<KeyValuePair<string, object>> Defaults { get; private set; }
    }

    public class SqliteEngine
    {
        // name, xtype, length in bytes and the older storage code ("type") that syscolumns also holds
        // for a parameter of each SQL Server type; xusertype is the xtype but for sysname.
        private const string TypeList = "image 34 16 34,text 35 16 35,uniqueidentifier 36 16 37,tinyint 48 1 38,"
            + "smallint 52 2 38,int 56 4 38,smalldatetime 58 4 111,real 59 4 109,money 60 8 110,datetime 61 8 111,"
            + "float 62 8 109,sql_variant 98 8016 39,ntext 99 16 35,bit 104 1 50,decimal 106 17 106,numeric 108 17 108,"
            + "smallmoney 122 4 110,bigint 127 8 38,varbinary 165 8000 37,varchar 167 8000 39,binary 173 8000 45,"
            + "char 175 8000 47,timestamp 189 8 45,nvarchar 231 8000 39,nchar 239 8000 47,xml 241 -1 35,sysname 231 256 39";

        private static readonly Regex CreateProcedure = new Regex(
            @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:\[?dbo\]?\s*\.\s*)?(?:\[([^\]]+)\]|(\w+))(.*?)\bAS\b(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private static readonly Regex ParameterDeclaration = new Regex(
            @"(@\w+)\s+(\w+)\s*(?:\(\s*(max|\d+)[^)]*\))?\s*(?:=\s*(N?'(?:[^']|'')*'|[^\s,)]+))?\s*(OUT(?:PUT)?\b)?",
            RegexOptions.IgnoreCase);

        private readonly SqliteConnection _db = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, Procedure> _procedures = new Dictionary<string, Procedure>(StringComparer.OrdinalIgnoreCase);
        private int _lastObjectId = 1000;

        public SqliteEngine()
        {
            _db.Open();
            Command("ATTACH DATABASE ':memory:' AS dbo;"
                + "CREATE TABLE dbo.sysobjects(id int, name nvarchar, type nvarchar);"
                + "CREATE TABLE dbo.syscolumns(id int, name nvarchar, colid smallint, xtype tinyint, xusertype smallint,"
                + " length smallint, isoutparam int, isnullable int, type tinyint);"
                + "CREATE INDEX dbo.syscolumns_order ON syscolumns(id, colid);"
                + "CREATE TABLE dbo.systypes(name nvarchar, xtype tinyint, xusertype smallint, length smallint, type tinyint)").ExecuteNonQuery();
            foreach (string type in TypeList.Split(','))
            {
                string[] parts = type.Split(' ');
                Command("INSERT INTO dbo.systypes VALUES (?, ?, ?, ?, ?)", parts[0], parts[1],
                    parts[0] == "sysname" ? "256" : parts[1], parts[2], parts[3]).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs one batch with the values bound under their @names; CREATE PROCEDURE is kept in
        /// the catalogue instead of being passed to SQLite. SQLite's errors are thrown.
        /// </summary>
        public List<ResultSet> Execute(string sql, IDictionary<string, object> values)
        {
            lock (_db)
            {
                Match create = CreateProcedure.Match(sql);
                if (create.Success)
                {
                    AddProcedure(create.Groups[1].Success ? create.Groups[1].Value : create.Groups[2].Value,
                        create.Groups[3].Value, create.Groups[4].Value);
                    return new List<ResultSet>();
                }
                return Query(sql, values);
            }
        }

        /// <summary>
        /// Runs a kept procedure's body with its parameters bound: the values sent, else the
        /// declared defaults, else NULL. Null when there is no such procedure.
        /// </summary>
        public List<ResultSet> ExecuteProcedure(string name, IDictionary<string, object> values)
        {
            lock (_db)
            {
                Procedure procedure;
                if (!_procedures.TryGetValue(Regex.Replace(name, @"^\[?dbo\]?\.|[\[\]]", string.Empty), out procedure))
                    return null;
                Dictionary<string, object> bound = new Dictionary<string, object>();
                foreach (KeyValuePair<string, object> parameter in procedure.Defaults)
                {
                    object value;
                    bound[parameter.Key] = values.TryGetValue(parameter.Key, out value) ? value : parameter.Value;
                }
                return Query(procedure.Body, bound);
            }
        }

        private void AddProcedure(string name, string declarations, string body)
        {
            Procedure procedure = new Procedure(body);
            int id = ++_lastObjectId;
            Command("INSERT INTO dbo.sysobjects VALUES (?, ?, 'P')", id, name).ExecuteNonQuery();
            int colid = 0;
            foreach (Match parameter in ParameterDeclaration.Matches(declarations))
            {
                string typeName = parameter.Groups[2].Value.ToLowerInvariant();
                object[] type = null;
                using (SqliteDataReader reader = Command("SELECT xtype, xusertype, length, type FROM dbo.systypes WHERE name = ?", typeName).ExecuteReader())
                {
                    if (!reader.Read())
                        throw new InvalidOperationException("Column, parameter, or variable " + parameter.Groups[1].Value + ": Cannot find data type " + typeName + ".");
                    type = new object[4];
                    reader.GetValues(type);
                }

                // A size given in brackets counts for the variable-length types: bytes, or characters of two bytes for the n-types.
                object length = type[2];
                string size = parameter.Groups[3].Value;
                if (Convert.ToInt32(length) == 8000 && size != string.Empty)
                    length = size.ToLowerInvariant() == "max" ? -1 : int.Parse(size) * (typeName.StartsWith("n") ? 2 : 1);

                Command("INSERT INTO dbo.syscolumns VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?)", id, parameter.Groups[1].Value, ++colid,
                    type[0], type[1], length, parameter.Groups[5].Success ? 1 : 0, parameter.Groups[4].Success ? 1 : 0, type[3]).ExecuteNonQuery();
                procedure.Defaults.Add(new KeyValuePair<string, object>(parameter.Groups[1].Value, Literal(parameter.Groups[4].Value)));
            }
            _procedures[name] = procedure;
        }

        /// <summary>
        /// A default as written: a quoted string, a number, or NULL (also for none).
        /// </summary>
        private static object Literal(string text)
        {
            if (text.EndsWith("'"))
            {
                int start = text.IndexOf('\'') + 1;
                return text.Substring(start, text.Length - start - 1).Replace("''", "'");
            }
            decimal number;
            return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? (object)number : null;
        }

        private List<ResultSet> Query(string sql, IDictionary<string, object> values)
        {
            List<ResultSet> sets = new List<ResultSet>();
            SqliteCommand command = Command(sql);
            if (values != null)
            {
                foreach (KeyValuePair<string, object> value in values)
                    command.Parameters.AddWithValue(value.Key, value.Value ?? DBNull.Value);
            }

            using (SqliteDataReader reader = command.ExecuteReader())
            {
                do
                {
                    if (reader.FieldCount == 0)
                        continue;
                    ResultSet set = new ResultSet(reader.FieldCount);
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        set.Rows.Add(row);
                        if (set.Rows.Count == 1)
                            ReadColumns(reader, set);
                    }
                    if (set.Rows.Count == 0)
                        ReadColumns(reader, set);
                    sets.Add(set);
                } while (reader.NextResult());
            }
            return sets;
        }

        private static void ReadColumns(SqliteDataReader reader, ResultSet set)
        {
            for (int i = 0; i < reader.FieldCount; i++)
            {
                set.Names[i] = reader.GetName(i);
                set.Types[i] = reader.GetFieldType(i);
            }
        }

        private SqliteCommand Command(string sql, params object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, _db);
            foreach (object value in values)
                command.Parameters.Add(new SqliteParameter { Value = value });
            return command;
        }
    }
}
