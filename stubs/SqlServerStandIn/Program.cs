// SQL Server stand-in (not SQL Server): mono SqlServerStandIn.exe PORT [script.sql]
// Runs the script first, as batches split at lines that hold only GO, then serves on 127.0.0.1.
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            StandInServer server = new StandInServer(int.Parse(args[0]));
            if (args.Length > 1)
            {
                foreach (string batch in Regex.Split(File.ReadAllText(args[1]), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim() != string.Empty)
                        server.Engine.Execute(batch, null);
                }
            }
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
