/*
 * Tests how parameter rows for one stored procedure are read and used. A shared processor reads
 * the procedure's catalogue rows into a SqlParameterCollection, and the tests check those rows and
 * the values read from their named fields. They also cover lookup by name, the required-parameter
 * filter, an XML round trip and a custom catalogue query. Failures are expected on the
 * ExceptionReport event, not as a thrown exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using belteRio.DbObjectHelper;
using Xunit;

namespace belteRio.Tests
{
    /// <summary>
    /// Reads the parameters of one procedure with a plain, a defaulted and an OUTPUT parameter.
    /// </summary>
    public class ParameterTests
    {
        /// <summary>
        /// Lazy runs the CREATE only on the first Value access, so every test shares one SaveOrder
        /// procedure and never creates it twice.
        /// </summary>
        private static readonly Lazy<SQLServerProcProcessor> _processor = new Lazy<SQLServerProcProcessor>(() =>
        {
            StandIn.Run("CREATE PROCEDURE SaveOrder @Id int, @Customer nvarchar(40) = NULL, @Total money OUTPUT AS SELECT @Id");
            return new SQLServerProcProcessor(StandIn.ConnectionString);
        });

        /// <summary>
        /// Gives one field value per parameter row, in the order of DataList.
        /// </summary>
        private static string[] Field(SqlParameterCollection rows, string name)
        {
            return rows.DataList.Select(d => d.FindField(name).FieldValue).ToArray();
        }

        [Fact]
        public void GetParameterCollectionHoldsEachCatalogueRow()
        {
            SqlParameterCollection rows = _processor.Value.GetParameterCollection("SaveOrder");

            Assert.Equal("SaveOrder", rows.ProcedureName);
            Assert.Equal(new[] { "@Id", "@Customer", "@Total" }, rows.DataList.Select(d => d.Name));
            // Lengths are in bytes: 4 for int, 40 characters × 2 = 80 for nvarchar(40), and 8 for
            // money.
            Assert.Equal(new[] { "4", "80", "8" }, Field(rows, "length"));
            Assert.Equal(new[] { "int", "nvarchar", "money" }, Field(rows, "datatype"));
            // Only @Customer, declared with = NULL, reads as nullable.
            Assert.Equal(new[] { "0", "1", "0" }, Field(rows, "isnullable"));
            Assert.Equal(new[] { "0", "0", "1" }, Field(rows, "isoutparam"));
        }

        [Fact]
        public void OwnSelectStatementGetsTheProcedureNameQuoted()
        {
            StandIn.Run("CREATE PROCEDURE [O'Brien Orders] @Id int, @Note varchar(10) AS SELECT @Id");
            // The custom query keeps the '[procedure name]' placeholder inside quotes, so the
            // processor must put the name into a SQL literal.
            SQLServerProcProcessor processor = new SQLServerProcProcessor(StandIn.ConnectionString,
                "SELECT c.*, t.name AS datatype FROM sysobjects o JOIN syscolumns c ON o.id = c.id"
                + " JOIN systypes t ON c.xtype = t.xtype AND c.xusertype = t.xusertype WHERE o.name = '[procedure name]'");

            SqlParameterCollection rows = _processor.Value.GetParameterCollection("SaveOrder");
            // The custom query must give the same parameter names for SaveOrder as the default
            // query.
            Assert.Equal(Field(rows, "name"), Field(processor.GetParameterCollection("SaveOrder"), "name"));
            // This name has an apostrophe and a space, so it shows whether the processor quotes
            // the name correctly inside the literal.
            SqlParameterCollection quoted = processor.GetParameterCollection("O'Brien Orders");
            Assert.Equal(new[] { "@Id", "@Note" }, quoted.DataList.Select(d => d.Name));
            // varchar(10) gives 10 because it uses one byte per character, unlike nvarchar.
            Assert.Equal(new[] { "4", "10" }, Field(quoted, "length"));
        }

        [Fact]
        public void FindAndRequiredPickFromTheRows()
        {
            SqlParameterCollection rows = _processor.Value.GetParameterCollection("SaveOrder");
            SqlParameterData data;

            Assert.True(rows.FindSqlParameterData("@Customer", out data));
            Assert.Equal("@Customer", data.Name);
            // A miss returns false and sets the out value to null.
            Assert.False(rows.FindSqlParameterData("@Missing", out data));
            Assert.Null(data);
            // @Customer has a default and @Total is OUTPUT, so only @Id is required.
            Assert.Equal(new[] { "@Id" }, rows.GetRequiredParameters().Select(d => d.Name));

            XmlSerializer serializer = new XmlSerializer(typeof(SqlParameterCollection));
            StringWriter xml = new StringWriter();
            serializer.Serialize(xml, rows);
            // After an XmlSerializer round trip, the rows must still hold the fields that
            // GetRequiredParameters reads.
            SqlParameterCollection read = (SqlParameterCollection)serializer.Deserialize(new StringReader(xml.ToString()));
            Assert.Equal(new[] { "@Id" }, read.GetRequiredParameters().Select(d => d.Name));
        }

        [Fact]
        public void GetParametersGivesTypesLengthsAndDirection()
        {
            List<ParamInfo> parameters = _processor.Value.GetParameters("SaveOrder");

            Assert.Equal(new[] { "@Id", "@Customer", "@Total" }, parameters.Select(p => p.Name));
            Assert.Equal(new[] { 56, 231, 60 }, parameters.Select(p => p.TypeId));
            // Type names are written as SqlDbType member names.
            Assert.Equal(new[] { "Int", "NVarChar", "Money" }, parameters.Select(p => p.TypeName));
            Assert.Equal(new[] { 4, 80, 8 }, parameters.Select(p => p.Length));
            Assert.Equal(new[] { false, false, true }, parameters.Select(p => p.IsOutParameter));
        }

        [Fact]
        public void BadQueryIsReportedAndGivesNoRows()
        {
            SQLServerProcProcessor processor = new SQLServerProcProcessor(StandIn.ConnectionString, "SELECT * FROM no_such_table");
            List<Exception> reported = new List<Exception>();
            // The processor reports failures through this event rather than throwing them.
            processor.ExceptionReport += reported.Add;

            Assert.Empty(processor.GetParameterCollection("SaveOrder").DataList);
            // Exactly one report is expected: the SqlException for the missing table.
            Assert.IsType<System.Data.SqlClient.SqlException>(Assert.Single(reported));
        }
    }
}
