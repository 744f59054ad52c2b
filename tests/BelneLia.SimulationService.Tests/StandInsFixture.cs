using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BelneLia.StandIns;

namespace BelneLia.SimulationService.Tests
{
    /// <summary>
    /// Registers the stand-ins in a registry of the tests' own, and gives each test a folder.
    /// </summary>
    internal static class StandInsFixture
    {
        private static readonly Lazy<bool> Registered = new Lazy<bool>(() =>
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder());
            var asptop = typeof(StandInsFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Asptop").Value;
            Registration.Register(Path.GetFullPath(asptop));
            return true;
        });

        public static void Register()
        {
            _ = Registered.Value;
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "simtests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
