/*
 * Reads stored procedure metadata from a SQL Server database through its catalog tables and hands
 * it back as this namespace's model classes. The constructor loads every procedure name into
 * ProcNames. GetParameters and GetParameterCollection both run the query from GetSelectStatement
 * for one procedure, the first yielding typed ParamInfo objects and the second raw column text per
 * parameter. GetProcedureResultSet runs the procedure itself with sample values built from those
 * ParamInfo objects, and GetResultList parses the filled DataSet's schema into sets, tables and
 * columns. Each database call opens and closes its own connection, and query errors go to
 * ExceptionReport instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;

namespace belteRio.DbObjectHelper
{
    public class SQLServerProcProcessor
    {
        /// <summary>
        /// Every database method builds a new connection from this string.
        /// </summary>
        private string _connstr = "";
        /// <summary>
        /// Filled by LoadStoredProcs during construction, in name order; a failed load leaves it
        /// empty or partly filled.
        /// </summary>
        private List<string> _procNames = new List<string>();
        private string _selectStatement = string.Empty;

        public string SelectStatement
        {
            get { return _selectStatement; }
            set { _selectStatement = value; }
        }

        /// <summary>
        /// Returns the list itself, not a copy, so a caller's changes to it stay here.
        /// </summary>
        public List<string> ProcNames
        {
            get { return _procNames; }
        }

        /// <summary>
        /// The names load before the constructor returns, when no handler can yet be attached to
        /// ExceptionReport, so a failed load is silent and ProcNames stays empty.
        /// </summary>
        public SQLServerProcProcessor(string connstr)
        {
            _connstr = connstr;
            LoadStoredProcs();
        }

        /// <summary>
        /// The given statement is used as is; GetSelectStatement builds the built-in one only while
        /// this is empty.
        /// </summary>
        public SQLServerProcProcessor(string connstr, string selectStatement)
        {
            _connstr = connstr;
            _selectStatement = selectStatement;
            LoadStoredProcs();
        }

        /// <summary>
        /// Returns one SqlParameterData per catalog row of the procedure, each holding every column
        /// of that row as text keyed by column name, which GetRequiredParameters reads for
        /// isnullable and isoutparam. On an error, the collection comes back with whatever rows
        /// were added before the failure.
        /// </summary>
        public SqlParameterCollection GetParameterCollection(string strProcName)
        {
            SqlParameterCollection spd = new SqlParameterCollection();
            // Set before connecting, so even a failed read returns a collection that names the
            // procedure.
            spd.ProcedureName = strProcName;

            SqlConnection conn = new SqlConnection(_connstr);

            try
            {
                SqlCommand comm = new SqlCommand();
                comm.CommandText = GetSelectStatement(strProcName);
                // A null procedure name is sent as an empty string.
                comm.Parameters.AddWithValue("@procName", strProcName ?? string.Empty);
                comm.CommandType = CommandType.Text;
                comm.Connection = conn;

                conn.Open();
                SqlDataReader dr = comm.ExecuteReader();

                while (dr.Read())
                {
                    // DBTypeToCode returns unmatched names unchanged, so a sysname row yields
                    // exactly "sysname" and is skipped by this case-sensitive test; for example
                    // "int" gives "DbType.Int32" and is kept.
                    string strType = DBTypeToCode(dr["datatype"].ToString());

                    if (strType.CompareTo("sysname") != 0)
                    {
                        SqlParameterData sd = new SqlParameterData();

                        // Copies every column of the row, not just the name, so the field set
                        // depends on which SELECT is used.
                        for (int i = 0; i < dr.FieldCount; i++)
                        {
                            sd.Name = dr["name"].ToString();

                            // For example, a length column holding 4 becomes the field "length"
                            // with the value "4". A DBNull value becomes an empty string.
                            // AddFieldData throws on a repeated column name, which ends the read
                            // through the catch.
                            ParameterField uf = new ParameterField(dr.GetName(i), dr.GetValue(i).ToString());
                            sd.AddFieldData(uf);
                        }

                        spd.DataList.Add(sd);
                    }
                }
                spd.DataList.TrimExcess();
            }
            catch (System.Exception err)
            {
                if (ExceptionReport != null)
                    ExceptionReport(err);
            }
            finally
            {
                // Runs on both success and failure, so the connection is closed before spd is
                // returned.
                conn.Close();
            }

            return spd;
        }

        /// <summary>
        /// Builds typed ParamInfo objects from the same catalog query, which is the input
        /// GetProcedureResultSet needs. An exception on any row ends the loop and returns the
        /// parameters collected so far.
        /// </summary>
        public List<ParamInfo> GetParameters(string strProcName)
        {
            List<ParamInfo> arrPrms = new List<ParamInfo>();

            SqlConnection conn = new SqlConnection(_connstr);

            try
            {
                SqlCommand comm = new SqlCommand();
                comm.CommandText = GetSelectStatement(strProcName);
                comm.Parameters.AddWithValue("@procName", strProcName ?? string.Empty);
                comm.CommandType = CommandType.Text;
                comm.Connection = conn;

                conn.Open();
                SqlDataReader dr = comm.ExecuteReader();

                while (dr.Read())
                {
                    // Every parameter gets this same fixed ID.
                    string strId = "variablename";
                    string strName = dr["name"].ToString();
                    // The cast needs the "Type" column (the aliased xtype, not syscolumns' own
                    // "type") to come back as a byte; any other type throws and ends the loop
                    // through the catch.
                    byte bType = (byte)dr["Type"];
                    // For example, code 56 maps through SqlTypeFromInt to SqlDbType.Int and is
                    // stored as the text "Int"; codes without a case become "Text".
                    int nType = System.Convert.ToInt32(bType);
                    string strType = SqlTypeFromInt(nType).ToString();
                    string strOutParam = dr["isoutparam"].ToString();
                    string strLength = dr["length"].ToString();

                    if (strType.ToLower().CompareTo("sysname") != 0)
                    {
                        ParamInfo p = new ParamInfo(strId, strName, strType);
                        p.TypeId = nType;
                        // With "1", the comparison yields 1 and the flag is set; with "0", it
                        // yields 0 and the flag stays false.
                        p.IsOutParameter = (strOutParam.CompareTo("0") == 1);
                        // int.Parse throws on an empty string, such as a DBNull length turned to
                        // text, and that ends the loop through the catch.
                        p.Length = int.Parse(strLength);
                        arrPrms.Add(p);
                    }
                }
            }
            catch (System.Exception err)
            {
                if (ExceptionReport != null)
                    ExceptionReport(err);
            }
            finally
            {
                conn.Close();
            }

            return arrPrms;
        }

        /// <summary>
        /// Actually runs the procedure with the sample arguments from SqlParameterFromParamInfo to
        /// learn what it returns, so any data the procedure changes is changed. Returns null on
        /// failure, whereas GetResultList returns an empty list on its own failures.
        /// </summary>
        public List<ResultInfoSet> GetProcedureResultSet(string strProcName, List<ParamInfo> prms)
        {
            SqlConnection conn = new SqlConnection(_connstr);

            try
            {
                // Set the procedure command
                SqlCommand comm = new SqlCommand();
                comm.CommandText = strProcName;
                comm.CommandType = CommandType.StoredProcedure;
                comm.Connection = conn;

                // Add the parameters
                if (prms != null && prms.Count > 0)
                {
                    foreach (ParamInfo p in prms)
                    {
                        // Only Name and TypeId shape each parameter; its direction stays at the
                        // SqlParameter default.
                        comm.Parameters.Add(SqlParameterFromParamInfo(p));
                    }
                }

                // Open the connection
                conn.Open();

                // Create and fill a dataset
                SqlDataAdapter da = new SqlDataAdapter(comm);
                DataSet ds = new DataSet();
                // Fill adds one DataTable per result set the procedure returns, and the schema
                // below describes those tables.
                da.Fill(ds);

                // Get the XML schema for the result
                string strSchema = ds.GetXmlSchema();

                // Pass the schema to the function to be parsed and returned
                return GetResultList(strSchema);
            }
            catch (System.Exception err)
            {
                if (ExceptionReport != null)
                    ExceptionReport(err);

                return null;
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Walks the DataSet schema on three levels: the DataSet element, each table element in its
        /// choice, and each column element in that table's sequence. These map to ResultInfoSet,
        /// ResultInfoTable and ResultInfo. For example, NewDataSet holding Table with column Id of
        /// type xs:int yields one set "NewDataSet" with one table "Table" and one ResultInfo ("Id",
        /// "xs:int"). Any exception is reported and an empty list is returned.
        /// </summary>
        private List<ResultInfoSet> GetResultList(string strSchema)
        {
            try
            {
                List<ResultInfoSet> resultSets = new List<ResultInfoSet>();

                XmlDocument doc = new XmlDocument();
                doc.LoadXml(strSchema);

                XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
                // These prefixes must match the ones used in the XPath strings below; msdata is
                // the namespace that marks the DataSet element.
                nsmgr.AddNamespace("xs", "http://www.w3.org/2001/XMLSchema");
                nsmgr.AddNamespace("msdata", "urn:schemas-microsoft-com:xml-msdata");

                // Xpath to find a table definition
                string xpath = @"/xs:schema/xs:element[@msdata:IsDataSet = 'true']";
                // Every result table: Fill names them Table, Table1 and so on.
                string xpathResultTable = @"./xs:complexType/xs:choice/xs:element";
                // Column definitions, read relative to one table element.
                string xpathResultField = @"./xs:complexType/xs:sequence/xs:element";

                XmlNodeList xnl = doc.SelectNodes(xpath, nsmgr);
                foreach (XmlNode xn in xnl)
                {
                    ResultInfoSet rset = new ResultInfoSet();
                    // Without a name attribute, the set keeps the name "default"; tables behave
                    // the same way below.
                    XmlNode nameValue = xn.Attributes.GetNamedItem("name");
                    if (nameValue != null)
                        rset.Name = nameValue.Value;

                    XmlNodeList tables = xn.SelectNodes(xpathResultTable, nsmgr);
                    foreach (XmlNode table in tables)
                    {
                        ResultInfoTable tableInfo = new ResultInfoTable();
                        XmlNode tableNameValue = table.Attributes.GetNamedItem("name");
                        if (tableNameValue != null)
                            tableInfo.Name = tableNameValue.Value;

                        XmlNodeList fields = table.SelectNodes(xpathResultField, nsmgr);
                        foreach (XmlNode field in fields)
                        {
                            ResultInfo resultInfo = new ResultInfo();
                            XmlNode name = field.Attributes.GetNamedItem("name");
                            XmlNode type = field.Attributes.GetNamedItem("type");

                            if (name != null)
                                resultInfo.Name = name.Value;
                            // A column typed by a nested simpleType rather than a type attribute
                            // keeps an empty XSType.
                            if (type != null)
                                resultInfo.XSType = type.Value;

                            tableInfo.ResultInfoList.Add(resultInfo);
                        }

                        rset.ResultInfoTables.Add(tableInfo);
                    }

                    resultSets.Add(rset);
                }

                doc = null;

                return resultSets;
            }
            catch (System.Exception err)
            {
                if (ExceptionReport != null)
                    ExceptionReport(err);

                return new List<ResultInfoSet>();
            }
        }

        /// <summary>
        /// Returns the catalog query for one procedure, building and caching the built-in one when
        /// none is set. The built-in query returns one row per syscolumns entry of the named
        /// object, which for a procedure are its parameters.
        /// </summary>
        private string GetSelectStatement(string strProcName)
        {
            if (_selectStatement == string.Empty)
            {
                StringBuilder sb = new StringBuilder();

                sb.AppendLine("SELECT");
                // c.* brings syscolumns' own fields, among them name, length, isoutparam and
                // isnullable, which GetParameters and GetRequiredParameters read; datatype and
                // Type add the type name and code.
                sb.AppendLine("c.*, t.name as [datatype], t.xtype as Type");
                sb.AppendLine("FROM");
                sb.AppendLine("dbo.sysobjects o");
                sb.AppendLine("INNER JOIN dbo.syscolumns c ON o.id = c.id");
                // Joining on xusertype as well as xtype gives each column the one type row for its
                // exact type; on xtype alone, types that share a base code would each match.
                sb.AppendLine("INNER JOIN dbo.systypes t ON c.xtype = t.xtype and c.xusertype = t.xusertype");
                sb.AppendLine("WHERE");
                sb.AppendLine("o.name = @procName");

                _selectStatement = sb.ToString();
            }

            // Only a custom statement can hold the token [procedure name]; the built-in text has
            // none, so Replace leaves it unchanged. Quotes are doubled to form a literal, so a'b
            // becomes a''b.
            return _selectStatement.Replace("[procedure name]", (strProcName ?? string.Empty).Replace("'", "''"));
        }

        /// <summary>
        /// Clears ProcNames and refills it with every sysobjects entry of type P, in name order. A
        /// failure part way keeps the names read before it.
        /// </summary>
        private void LoadStoredProcs()
        {
            _procNames.Clear();
            SqlConnection conn = new SqlConnection(_connstr);

            SqlCommand comm = new SqlCommand();
            comm.CommandText = "select name from sysobjects where type='P' order by name asc";
            comm.CommandType = CommandType.Text;
            comm.Connection = conn;

            try
            {
                conn.Open();
                SqlDataReader dr = comm.ExecuteReader();

                while (dr.Read())
                {
                    _procNames.Add(dr["name"].ToString());
                }
            }
            catch (System.Exception err)
            {
                if (ExceptionReport != null)
                    ExceptionReport(err);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Maps a SQL type name, in any letter case, to text naming a DbType member; for example
        /// "NVarChar" gives "DbType.String". sql_variant, table and timestamp give "unknown". A
        /// name with no case, such as sysname or a user type, comes back exactly as passed, and
        /// GetParameterCollection relies on that to spot sysname.
        /// </summary>
        private string DBTypeToCode(string s)
        {
            string strType = "unknown";

            switch (s.ToLower())
            {
                case "bigint":
                    strType = "DbType.Int64";
                    break;
                case "int":
                    strType = "DbType.Int32";
                    break;
                case "smallint":
                    strType = "DbType.Int16";
                    break;
                case "tinyint":
                    strType = "DbType.Byte";
                    break;
                case "bit":
                    strType = "DbType.Boolean";
                    break;
                case "decimal":
                    strType = "DbType.Decimal";
                    break;
                case "numeric":
                    strType = "DbType.VarNumeric";
                    break;
                case "money":
                    strType = "DbType.Currency";
                    break;
                case "smallmoney":
                    strType = "DbType.Currency";
                    break;
                case "float":
                    strType = "DbType.Double";
                    break;
                case "real":
                    strType = "DbType.Single";
                    break;
                case "datetime":
                    strType = "DbType.DateTime";
                    break;
                case "smalldatetime":
                    strType = "DbType.DateTime";
                    break;
                case "char":
                    strType = "DbType.StringFixedLength";
                    break;
                case "varchar":
                    strType = "DbType.String";
                    break;
                case "text":
                    strType = "DbType.String";
                    break;
                case "nchar":
                    strType = "DbType.StringFixedLength";
                    break;
                case "nvarchar":
                    strType = "DbType.String";
                    break;
                case "ntext":
                    strType = "DbType.String";
                    break;
                case "binary":
                    strType = "DbType.Binary";
                    break;
                case "varbinary":
                    strType = "DbType.Binary";
                    break;
                case "image":
                    strType = "DbType.Binary";
                    break;
                case "cursor":
                    strType = "DbType.Binary";
                    break;
                case "sql_variant":
                    strType = "unknown";
                    break;
                case "table":
                    strType = "unknown";
                    break;
                case "timestamp":
                    strType = "unknown";
                    break;
                case "uniqueidentifier":
                    strType = "DbType.Guid";
                    break;
                case "xml":
                    strType = "DbType.Xml";
                    break;
                default:
                    strType = s;
                    break;
            }
            return strType;
        }

        /// <summary>
        /// Builds a parameter with a sample value chosen by type code, so the procedure can run
        /// just to reveal its result shape. The value's CLR type lets SqlParameter infer the SQL
        /// type; for example, a short gives SmallInt. A code with no case keeps the empty-string
        /// value created first.
        /// </summary>
        private SqlParameter SqlParameterFromParamInfo(ParamInfo pi)
        {
            SqlParameter rval = new SqlParameter(pi.Name, "");

            switch (pi.TypeId)
            {
                // IMAGE
                case 34:
                    rval = new SqlParameter(pi.Name, new Byte[100]);
                    break;
                // TEXT
                case 35:
                    rval = new SqlParameter(pi.Name, "Test");
                    break;
                // UNIQUEIDENTIFIER
                case 36:
                    rval = new SqlParameter(pi.Name, Guid.NewGuid());
                    break;
                // INTEGER
                case 38:
                    // Any int literal except 0 binds to the (name, value) overload; a literal 0
                    // would convert to SqlDbType and select the type overload instead.
                    rval = new SqlParameter(pi.Name, 1);
                    break;
                // VARCHAR
                case 39:
                    rval = new SqlParameter(pi.Name, "abcdefg");
                    break;
                // TINYINT
                case 48:
                    // A typed local is used because a bare int literal would infer Int rather than
                    // TinyInt; smallint and the decimal cases below follow the same pattern.
                    byte i48 = 1;
                    rval = new SqlParameter(pi.Name, i48);
                    break;
                // SMALLINT
                case 52:
                    short i52 = 1;
                    rval = new SqlParameter(pi.Name, i52);
                    break;
                // INTEGER
                case 56:
                    rval = new SqlParameter(pi.Name, 1);
                    break;
                // SMALLDATETIME
                case 58:
                    rval = new SqlParameter(pi.Name, DateTime.Now);
                    break;
                // REAL
                case 59:
                    rval = new SqlParameter(pi.Name, 1f);
                    break;
                // MONEY
                case 60:
                    decimal i60 = 123;
                    rval = new SqlParameter(pi.Name, i60);
                    break;
                // DATETIME
                case 61:
                    rval = new SqlParameter(pi.Name, DateTime.Now);
                    break;
                // FLOAT
                case 62:
                    rval = new SqlParameter(pi.Name, 1f);
                    break;
                // NTEXT
                case 99:
                    rval = new SqlParameter(pi.Name, "Test");
                    break;
                // NCHAR
                case 239:
                    rval = new SqlParameter(pi.Name, "Test");
                    break;
                // NVARCHAR
                case 231:
                    rval = new SqlParameter(pi.Name, "Test");
                    break;
                // VARIANT
                case 98:
                    // DBNull sends NULL; a null value would leave the parameter unsent.
                    rval = new SqlParameter(pi.Name, DBNull.Value);
                    break;
                // BIT
                case 104:
                    rval = new SqlParameter(pi.Name, true);
                    break;
                // NUMBER
                case 106:
                    decimal i106 = 123;
                    rval = new SqlParameter(pi.Name, i106);
                    break;
                // DECIMAL
                case 108:
                    decimal i108 = 123;
                    rval = new SqlParameter(pi.Name, i108);
                    break;
                // SMALLMONEY
                case 122:
                    decimal i122 = 123;
                    rval = new SqlParameter(pi.Name, i122);
                    break;
                // BIGINT
                case 127:
                    rval = new SqlParameter(pi.Name, 123);
                    break;
                // VARBINARY
                case 165:
                    rval = new SqlParameter(pi.Name, new Byte[100]);
                    break;
                // VARCHAR
                case 167:
                    rval = new SqlParameter(pi.Name, "test");
                    break;
                // BINARY
                case 173:
                    rval = new SqlParameter(pi.Name, new Byte[1]);
                    break;
                // CHAR
                case 175:
                    rval = new SqlParameter(pi.Name, "Test");
                    break;
                // TIMESTAMP
                case 189:
                    rval = new SqlParameter(pi.Name, new Byte[100]);
                    break;
            }
            return rval;
        }

        /// <summary>
        /// Maps a type code from the catalog query's Type column to a SqlDbType. Any code without a
        /// case falls back to Text, so an unmatched type shows as "Text" in ParamInfo.TypeName.
        /// </summary>
        private SqlDbType SqlTypeFromInt(int i)
        {
            switch (i)
            {
                // IMAGE
                case 34:
                    return SqlDbType.Image;
                // TEXT
                case 35:
                    return SqlDbType.Text;
                // UNIQUEIDENTIFIER
                case 36:
                    return SqlDbType.UniqueIdentifier;
                // VARCHAR
                case 39:
                    return SqlDbType.VarChar;
                // SMALLINT
                case 52:
                    return SqlDbType.SmallInt;
                // TINYINT
                case 48:
                    return SqlDbType.TinyInt;
                // INTEGER
                case 56:
                    return SqlDbType.Int;
                // SMALLDATETIME
                case 58:
                    return SqlDbType.SmallDateTime;
                // REAL
                case 59:
                    return SqlDbType.Real;
                // MONEY
                case 60:
                    return SqlDbType.Money;
                // DATETIME
                case 61:
                    return SqlDbType.DateTime;
                // FLOAT
                case 62:
                    return SqlDbType.Float;
                // NTEXT
                case 99:
                    return SqlDbType.NText;
                // VARIANT
                case 98:
                    return SqlDbType.Variant;
                // BIT
                case 104:
                    return SqlDbType.Bit;
                // NUMBER
                case 106:
                    return SqlDbType.Decimal;
                // DECIMAL
                case 108:
                    return SqlDbType.Decimal;
                // SMALLMONEY
                case 122:
                    return SqlDbType.SmallMoney;
                // BIGINT
                case 127:
                    return SqlDbType.BigInt;
                // VARBINARY
                case 165:
                    return SqlDbType.VarBinary;
                // VARCHAR
                case 167:
                    return SqlDbType.VarChar;
                // BINARY
                case 173:
                    return SqlDbType.Binary;
                // CHAR
                case 175:
                    return SqlDbType.Char;
                // TIMESTAMP
                case 189:
                    return SqlDbType.Timestamp;
                // NVARCHAR
                case 231:
                    return SqlDbType.NVarChar;
                // NCHAR
                case 239:
                    return SqlDbType.NChar;
            }

            return SqlDbType.Text;
        }

        /// <summary>
        /// Every catching method raises this with the exception it caught. With no handler
        /// attached, the error is dropped and the method returns its partial, empty or null result.
        /// </summary>
        public event ExceptionReportDelegate ExceptionReport;
        public delegate void ExceptionReportDelegate(Exception err);
    }

}
