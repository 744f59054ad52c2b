// Registers the stand-ins as an install would: Register.exe <asptop folder>.
using System;
using System.IO;
using BelneLia.StandIns;

namespace Register
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1 || !File.Exists(Path.Combine(args[0], "xeq", "aspen.exe")))
            {
                Console.Error.WriteLine("Usage: Register.exe <folder holding xeq/aspen.exe>");
                return 1;
            }
            Registration.Register(Path.GetFullPath(args[0]));
            Console.WriteLine("Registered the stand-ins, Aspen Plus engine in " + Path.GetFullPath(args[0]));
            return 0;
        }
    }
}
