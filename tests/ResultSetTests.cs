/*
 * Tests running a procedure to describe its result sets. The processor calls the procedure with
 * parameters from GetParameters, fills them with sample values, and describes each returned
 * table's columns by name and XML schema type. An unknown procedure must give null and be reported
 * through ExceptionReport.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using belteRio.DbObjectHelper;
using Xunit;

namespace belteRio.Tests
{
    public class ResultSetTests
    {
        [Fact]
        public void GetProcedureResultSetRunsTheProcedureAndDescribesEveryTable()
        {
            // The table uses many column types, so the processor must make a sample value for each
            // kind of parameter.
            StandIn.Run("CREATE TABLE Deliveries (Id int, Name nvarchar(20), Due datetime, Amount decimal(10,2), Urgent bit, Ref uniqueidentifier, Data varbinary(100))");
            StandIn.Run("CREATE PROCEDURE AddDelivery @Id int, @Name nvarchar(20), @Due datetime, @Amount decimal(10,2), @Urgent bit,"
                + " @Ref uniqueidentifier, @Data varbinary(100) AS INSERT INTO Deliveries VALUES (@Id, @Name, @Due, @Amount, @Urgent, @Ref, @Data);"
                + " SELECT Id, Name, Urgent FROM Deliveries; SELECT COUNT(*) AS Total, AVG(Amount) AS Average FROM Deliveries");
            SQLServerProcProcessor processor = new SQLServerProcProcessor(StandIn.ConnectionString);

            List<ResultInfoSet> sets = processor.GetProcedureResultSet("AddDelivery", processor.GetParameters("AddDelivery"));

            // All result tables go into one set, with the default DataSet name and default table
            // names "Table" and "Table1".
            ResultInfoSet set = Assert.Single(sets);
            Assert.Equal("NewDataSet", set.Name);
            Assert.Equal(new[] { "Table", "Table1" }, set.ResultInfoTables.Select(t => t.Name));
            Assert.Equal(new[] { "Id xs:int", "Name xs:string", "Urgent xs:boolean" }, set.ResultInfoTables[0].ResultInfoList.Select(c => c.Name + " " + c.XSType));
            Assert.Equal(new[] { "Total xs:long", "Average xs:double" }, set.ResultInfoTables[1].ResultInfoList.Select(c => c.Name + " " + c.XSType));
            using (SqlConnection connection = new SqlConnection(StandIn.ConnectionString))
            {
                connection.Open();
                // The procedure really ran its INSERT, so the row must hold the sample values the
                // processor chose, such as 1 for int and 'Test' for the string.
                SqlCommand count = new SqlCommand("SELECT COUNT(*) FROM Deliveries WHERE Id = 1 AND Name = 'Test' AND Amount = 123 AND Urgent = 1 AND length(Data) = 100", connection);
                Assert.Equal(1L, count.ExecuteScalar());
            }
        }

        [Fact]
        public void UnknownProcedureIsReportedAndGivesNull()
        {
            SQLServerProcProcessor processor = new SQLServerProcProcessor(StandIn.ConnectionString);
            List<Exception> reported = new List<Exception>();
            processor.ExceptionReport += reported.Add;

            Assert.Null(processor.GetProcedureResultSet("NoSuchProcedure", new List<ParamInfo>()));
            // The server's SqlException, with the number 2812 this test expects, reaches the event
            // instead of being thrown.
            Assert.Equal(2812, Assert.IsType<SqlException>(Assert.Single(reported)).Number);
        }
    }
}
