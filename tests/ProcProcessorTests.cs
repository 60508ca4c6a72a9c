/*
 * Tests the procedure name list and the processor's handling of a server it cannot reach. The name
 * list must hold only procedures, sorted by ordinal order, whether the processor uses its default
 * query or a custom one. Connection failures must be passed to ExceptionReport, and the calls must
 * return empty lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using belteRio.DbObjectHelper;
using Xunit;

namespace belteRio.Tests
{
    public class ProcProcessorTests
    {
        [Fact]
        public void ProcNamesListsOnlyProceduresAscending()
        {
            // ListedTable shares the "Listed" prefix, so its absence from the list shows that
            // tables are left out.
            StandIn.Run("CREATE TABLE ListedTable (Id int)");
            StandIn.Run("CREATE PROCEDURE ListedZeta @Id int AS SELECT @Id");
            // The short CREATE PROC form with a schema prefix must still be listed by its bare
            // name.
            StandIn.Run("CREATE PROC dbo.ListedAlpha AS SELECT 1");

            foreach (SQLServerProcProcessor processor in new[] {
                new SQLServerProcProcessor(StandIn.ConnectionString),
                new SQLServerProcProcessor(StandIn.ConnectionString, "SELECT name FROM sysobjects") })
            {
                List<string> names = processor.ProcNames;
                // Other tests create objects on the same server, so only names with this prefix
                // are compared.
                Assert.Equal(new[] { "ListedAlpha", "ListedZeta" }, names.Where(n => n.StartsWith("Listed")));
                Assert.Equal(names.OrderBy(n => n, StringComparer.Ordinal), names);
            }
        }

        [Fact]
        public void ClosedPortReportsInsteadOfThrowing()
        {
            // Port 0 gets a free port from the system, and stopping the listener leaves nothing
            // listening on that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            // The short Connect Timeout keeps the failing connection attempt brief.
            SQLServerProcProcessor processor = new SQLServerProcProcessor("Data Source=127.0.0.1," + port + ";User ID=sa;Password=x;Connect Timeout=3");
            List<Exception> reported = new List<Exception>();
            processor.ExceptionReport += reported.Add;

            Assert.Empty(processor.ProcNames);
            Assert.Empty(processor.GetParameters("AnyProc"));
            // Across both failing calls, the test expects exactly one report.
            Assert.Single(reported);
        }
    }
}
