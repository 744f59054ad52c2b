// Stand-in for what installing Aspen Plus and HYSYS writes into the registry: the case file
// classes and the Aspen Plus engine's folder. Under Mono the registry is kept in files below
// $MONO_REGISTRY_PATH.
using Microsoft.Win32;

namespace BelneLia.StandIns
{
    public static class Registration
    {
        public const string Version = "38.0";

        /// <summary>
        /// asptop is the folder whose xeq/aspen.exe is the engine stand-in.
        /// </summary>
        public static void Register(string asptop)
        {
            SetDefault(Registry.ClassesRoot, ".bkp", "Apwn.Backup." + Version);
            SetDefault(Registry.ClassesRoot, ".apw", "Apwn.Document." + Version);
            SetDefault(Registry.ClassesRoot, ".apwz", "Apwn.Compound." + Version);
            SetDefault(Registry.ClassesRoot, ".hsc", "HYSYS.SimulationCase." + Version);

            var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            SetDefault(localMachine, @"Software\BelneLia\Aspen Plus\CurVer", Version);
            using (var aplus = localMachine.CreateSubKey(@"Software\BelneLia\Aspen Plus\" + Version + @"\aplus"))
            {
                aplus.SetValue("asptop", asptop);
                aplus.Flush();
            }
        }

        private static void SetDefault(RegistryKey root, string subKey, string value)
        {
            using (var key = root.CreateSubKey(subKey))
            {
                key.SetValue("", value);
                // Written now: Mono would write it later, while others may be reading the file.
                key.Flush();
            }
        }
    }
}
