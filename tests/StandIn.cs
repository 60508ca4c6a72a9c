using System;
using System.Data.SqlClient;
using SqlServerStandIn;

namespace belteRio.Tests
{
    /// <summary>
    /// The SQL Server stand-in of stubs/, started once for all tests on a free port of 127.0.0.1.
    /// </summary>
    internal static class StandIn
    {
        private static readonly Lazy<StandInServer> _server = new Lazy<StandInServer>(() =>
        {
            StandInServer server = new StandInServer(0);
            server.Start();
            return server;
        });

        public static string ConnectionString
        {
            get { return "Data Source=127.0.0.1," + _server.Value.Port + ";User ID=sa;Password=stand-in"; }
        }

        /// <summary>
        /// Runs a batch through a plain SqlCommand, as a user of SQL Server would.
        /// </summary>
        public static void Run(string sql)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                new SqlCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }
}
