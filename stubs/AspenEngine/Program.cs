// Stand-in for the Aspen Plus engine, aspen.exe:
//   aspen.exe "<input.inp>" "<runid>" /MULTICASE /UNIQUEAPPID "MULTICASE:<key>" [/SCRIPT=<scp>] [/DLOPT=<file>]
// It solves the input with the plain model and writes <runid>.sum, <runid>.ads and <runid>.appdf
// in the working directory. With a script it then runs the script's commands: NEWNAME, EDIT INPUT
// (##1 paragraphs ##2), GO, REPORT SUMMARY and EXIT / YES.
using System;
using System.IO;
using System.Linq;
using BelneLia.StandIns;

namespace AspenEngine
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var runId = args[1];
            var input = AspenInput.Read(args[0]);
            var model = input.BuildModel();
            ResultFiles.Write(model, runId + ".sum", runId + ".ads");
            ResultFiles.WriteThenRename(runId + ".appdf", new[] { input.Text });

            var script = args.FirstOrDefault(a => a.StartsWith("/SCRIPT="));
            if (script == null)
            {
                return model.Status == 1 ? 1 : 0;
            }

            var name = runId;
            var lines = File.ReadAllLines(script.Substring("/SCRIPT=".Length).Trim('"'));
            for (var i = 0; i < lines.Length; i++)
            {
                var command = lines[i].Trim();
                if (command.StartsWith("NEWNAME "))
                {
                    name = command.Substring("NEWNAME ".Length).Trim();
                    Console.WriteLine("A+> NEWNAME " + name);
                }
                else if (command == "EDIT INPUT")
                {
                    var end = Array.FindIndex(lines, i, l => l.Trim() == "##2");
                    var edit = AspenInput.Parse(lines.Skip(i + 2).Take(end - i - 2));
                    var known = edit.Paragraphs.All(input.Replace);
                    if (!known || input.BuildModel().Status == 1)
                    {
                        Console.WriteLine(" ERRORS OCCURRED PROCESSING THE NEW INPUT");
                    }
                    i = end;
                }
                else if (command == "GO")
                {
                    ResultFiles.Write(input.BuildModel(), name + ".sum", runId + ".ads");
                    Console.WriteLine("->Report generated");
                    Console.WriteLine(" ALL BLOCKS HAVE BEEN EXECUTED");
                }
                else if (command == "EXIT" && lines.ElementAtOrDefault(i + 1)?.Trim() == "YES")
                {
                    return 0;
                }
            }
            return 0;
        }
    }
}
