// A caller of the three libraries, which have no program of their own:
// mono example/bin/Debug/net48/Example.exe "CONNECTION STRING" [BASE PATH] [TEMPLATE LOCATION ...]
using System;
using System.Collections.Generic;
using System.Linq;
using belteRio.Controls;
using belteRio.DbInsertHelper;
using belteRio.DbObjectHelper;

namespace belteRio.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string connstr = args.Length > 0 ? args[0] : string.Empty;
            SQLServerProcProcessor processor = new SQLServerProcProcessor(connstr);
            // Each error the processor raises through ExceptionReport is printed as "error: " and
            // its message.
            processor.ExceptionReport += err => Console.WriteLine("error: " + err.Message);

            Console.WriteLine("procedures: " + string.Join(", ", processor.ProcNames));
            foreach (string name in processor.ProcNames)
            {
                Console.WriteLine(name);
                List<ParamInfo> parameters = processor.GetParameters(name);
                foreach (ParamInfo p in parameters)
                    Console.WriteLine("  parameter " + p.Name + " " + p.TypeName + " " + p.Length + (p.IsOutParameter ? " OUTPUT" : ""));
                // The names of the parameters that GetRequiredParameters returns for this
                // procedure are printed on one line.
                Console.WriteLine("  required: " + string.Join(", ", processor.GetParameterCollection(name).GetRequiredParameters().Select(d => d.Name)));
                List<ResultInfoSet> sets = processor.GetProcedureResultSet(name, parameters);
                // GetProcedureResultSet can give null, which is treated here as a procedure with
                // no result tables.
                foreach (ResultInfoTable table in (sets ?? new List<ResultInfoSet>()).SelectMany(s => s.ResultInfoTables))
                    Console.WriteLine("  result " + table.Name + ": " + string.Join(", ", table.ResultInfoList.Select(c => c.Name + " " + c.XSType)));
            }

            GenerationProject project = new GenerationProject();
            project.BasePath = args.Length > 1 ? args[1] : string.Empty;
            project.Connections.Add(new ConnectionStringInfo("connection", "given on the command line", connstr));
            // Arguments from the third one on become templates, numbered from 1: with five
            // arguments, args[2], args[3] and args[4] become template1, template2 and template3.
            for (int i = 2; i < args.Length; i++)
                project.Templates.Add(new TemplateInfo("template" + (i - 1), "given on the command line", args[i]));
            Console.WriteLine("connections: " + string.Join(", ", project.Connections));
            Console.WriteLine("templates: " + string.Join(", ", project.Templates));
            // The locations are printed after TemplateToRelative and again after
            // RelativeToTemplate, so a run shows whether the round trip restores them; the tests
            // expect an empty base path to leave every location unchanged.
            project.TemplateToRelative();
            Console.WriteLine("relative: " + string.Join(", ", project.Templates.Select(t => t.Location)));
            project.RelativeToTemplate();
            Console.WriteLine("absolute: " + string.Join(", ", project.Templates.Select(t => t.Location)));
        }
    }
}
