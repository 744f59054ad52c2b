using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BelneLia.StandIns;
using Xunit;

// The simulators block on engine output and tasks: tests run one at a time, on a pool that has
// threads to spare for the dataflow blocks.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneLia.SimulationService.Tests
{
    /// <summary>
    /// Registers the stand-ins in a registry of the tests' own, and gives each test a folder.
    /// </summary>
    internal static class StandInsFixture
    {
        private static readonly Lazy<bool> Registered = new Lazy<bool>(() =>
        {
            ThreadPool.SetMinThreads(16, 16);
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
