/*
 * Starts a private engine process for one simulation file and returns a HysysSimulator wrapping
 * the COM object that process registers. The file is copied into a new GUID-named temp folder, and
 * the version comes from the ProgID registered for the file's extension. The engine directory is
 * read from a 32-bit HKLM setup key, or failing that from the HYSYSEXEDIR_Main environment
 * variable. The process runs /AutomationSingleUse on the copy. The COM Running Object Table is
 * then polled for an object whose moniker display name equals the copy's path and whose back-door
 * process id matches the new process. The version type, engine root and utilities are cached in
 * statics shared by all callers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using runtime=Belnelia.HYSYS;

namespace BelneLia.SimulationService.Simulators.Simulators.Factory
{
    public class HysysFactory
    {
        /// <summary>
        /// Static caches filled on first use and returned unchanged by every later call; they are
        /// not guarded by a lock.
        /// </summary>
        static Type hysysType = null;
        static MultiCaseServices.MultiCaseServicesUtilities utilities = null;
        static string hysysroot;
        [DllImport("ole32.dll")]
        static extern void GetRunningObjectTable(int reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable rot);

        [DllImport("ole32.dll")]
        static extern int CreateBindCtx(uint reservec, out System.Runtime.InteropServices.ComTypes.IBindCtx bindctx);

        private HysysFactory() { }

        public static MultiCaseServices.MultiCaseServicesUtilities GetMulticaseServicesUtilities()
        {
            if (utilities == null)
            {
                utilities = MultiCaseServices.MultiCaseServicesUtilities.GetInstance();
            }
            return utilities;
        }
        /// <summary>
        /// Returns Type based on hysys version passed in.
        /// Version should have format as "38.0" or greater.
        /// </summary>
        public static Type GetHysysType(string version)
        {
            // For version 38.0 the ProgID is HYSYS.Engine.NewInstance.38.0; GetTypeFromProgID
            // gives null when that ProgID is not registered.
            if (hysysType == null) hysysType = Type.GetTypeFromProgID(@"HYSYS.Engine.NewInstance" + "." + version);
            return hysysType;
        }

        /// <summary>
        /// Return Hysys root directory from registry or development environment, throws if not found
        /// </summary>

        public static string GetAspenHYSYSRoot(string version)
        {
            // Tries the setup key first. If that throws, the environment variable is used, and the
            // original exception is rethrown only when the variable is empty as well.
            if (!String.IsNullOrEmpty(hysysroot)) return hysysroot;

            try
            {
                hysysroot = MediaHysysRoot(version);
            }
            catch (Exception)
            {
                hysysroot = DevHysysRoot();
                if (string.IsNullOrEmpty(hysysroot))
                    throw;
            }

            if (string.IsNullOrEmpty(hysysroot))
                throw new DirectoryNotFoundException("Unable to find HYSYS directory for version:" + version + ".");

            return hysysroot;
        }

        private static string MediaHysysRoot(string version)
        {
            // Dots are removed from the version, so 38.0 is looked up under a product key ending
            // in HYSYS380\Destinations, in the 32-bit registry view.
            var subkey = @"SOFTWARE\BelneLia\Setup\Products\HYSYS" + version.Replace(".", string.Empty) + @"\Destinations";
            const string property = "HYSYS_ROOT";
            var hKeyLocalMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            var subKey = hKeyLocalMachine?.OpenSubKey(subkey);
            // A missing key, an empty HYSYS_ROOT value or a directory that does not exist each
            // throw, which sends GetAspenHYSYSRoot to its fallback.
            if (subKey == null) throw new Exception("Sub key " + subkey + " not found");
            hysysroot = (string)subKey.GetValue(property);
            if (string.IsNullOrEmpty(hysysroot))
                throw new Exception("HYSYS_Root value in registry key " + hKeyLocalMachine.Name+" is null or empty");
            if (!Directory.Exists(hysysroot))
               throw new Exception("Directory " + hysysroot + " does not exist");
            return hysysroot;
        }

        private static string DevHysysRoot()
        {
            return Environment.GetEnvironmentVariable(@"HYSYSEXEDIR_Main");
        }

        internal static HysysSimulator CreateHYSYSInstance(string filePath, bool supressLicenses = false)
        {
            // Each instance works on its own copy in a fresh GUID folder under the temp path, so
            // the engine is pointed at the copy and not at the caller's file.
            Guid tempDirectoryGuid = Guid.NewGuid();
            var tempPath = Path.GetTempPath();
            string workingDirectory = Path.Combine(tempPath, tempDirectoryGuid.ToString());
            string tempFile = Path.Combine(workingDirectory, Path.GetFileName(filePath));

            Directory.CreateDirectory(workingDirectory);
            File.Copy(filePath, tempFile);

            if (!File.Exists(tempFile))
            {
                throw new Exception("Unable to create a copy of the file " + filePath + " in " + tempFile);
            }

            // The default value of HKCR\extension is the registered ProgID, upper-cased. For
            // HYSYS.SIMULATIONCASE.38.0 the 20-character prefix and its dot are cut off, leaving
            // 38.0.
            var currentVersionNode = Registry.ClassesRoot.OpenSubKey(Path.GetExtension(tempFile));
            var progId = currentVersionNode.GetValue(null).ToString().ToUpper();
            currentVersionNode.Dispose();
            var hysysCaseRoot = @"HYSYS.SimulationCase".ToUpper();
            string hysysVersion = progId.Substring(hysysCaseRoot.Length + 1);
            Type hysysType = GetHysysType(hysysVersion);
            string hysysexePath = Path.Combine(GetAspenHYSYSRoot(hysysVersion), "hysysengine.exe");
            if (!File.Exists(hysysexePath))
            {
                throw new FileNotFoundException("Hysys Engine not found in: " + hysysexePath);
            }
            string args;
            // With supressLicenses the arguments become /AutomationSingleUse "copy"
            // -MULTICASE;key, and the returned simulator is marked as not consuming licenses.
            if (supressLicenses)
            {
                var utilities = GetMulticaseServicesUtilities();
                string activationKey = utilities.GetLicenseDeactivationKey();
                var argOption = "-MULTICASE;" + activationKey;
                args = "/AutomationSingleUse \"" + tempFile + "\"" + " " + argOption;
            }
            else
            {
                args = "/AutomationSingleUse \"" + tempFile + "\"";
            }

            var aspenStartInfo = new ProcessStartInfo
            {
                FileName = hysysexePath,
                CreateNoWindow = true,
                UseShellExecute = false,
                Arguments = args,
                WorkingDirectory = workingDirectory
            };

             Process aspenProcess=null;
            int procId;
            const int retries = 3;
            int remainingRetries = retries;
            object hysysInstance = null;
            
             // Up to three engine processes are started; a process whose COM object is never found
             // is ended before the next attempt starts.
             do
              { 
                // Throws when the process has already exited right after Start, which ends the
                // method without using the remaining attempts.
                aspenProcess = CreateHysysProcess(aspenStartInfo);
                 procId = aspenProcess.Id;

            string message = null;

            // Blocks for up to about a minute: an initial 400 ms wait, then up to 151 table scans
            // 400 ms apart, each matching the file path first and then the process id.
            hysysInstance = FindComObjectInRunningObjectTableAsync(procId, hysysType, tempFile).Result;

                if (hysysInstance == null)
                {

                    // A process that is still running gets one more 2 s wait and search; if that
                    // also fails, it is killed and disposed before the next attempt.
                    if (!aspenProcess.HasExited)
                    {
                        Thread.Sleep(2000);
                        hysysInstance = FindComObjectInRunningObjectTableAsync(procId, hysysType, tempFile).Result;
                        if (hysysInstance == null)
                        {
                            message = String.Format("Failed acquiring simulator from running object table file:{0}, processid:{1}",
                                                                    tempFile, procId);
                            Console.WriteLine(message);
                            try
                            {
                                aspenProcess.Kill();
                            }
                            catch (InvalidOperationException) { }
                            catch (System.ComponentModel.Win32Exception) { }
                            aspenProcess.Dispose();
                        }
                    }
                    else
                    {
                        // An exited process is reported with its exit code, and the next attempt
                        // starts a new process.
                        message = String.Format("Hysys simulator finished before being used with exitcode: {0}, Id:{1}", aspenProcess.ExitCode, procId);
                        Console.WriteLine(message);
                    }

                    // After the third failed attempt the last message is thrown; on success procId
                    // is the process whose object was found.
                    remainingRetries--;
                    Thread.Sleep(1000);
                    if (remainingRetries == 0 && hysysInstance == null)
                    {
                        throw new Exception(message);
                    }
                }
            } while (hysysInstance == null && remainingRetries > 0); 

            return new HysysSimulator(hysysInstance, filePath)
            {
                ProcessId = procId,
                IsConsumingLicenses = !supressLicenses,
            };
        }


        /// <summary>
        /// Starts the process and fails at once if it has already exited by the time HasExited is
        /// checked.
        /// </summary>
        private static Process CreateHysysProcess(ProcessStartInfo aspenStartInfo)
        {
            Process aspenProcess = new Process {StartInfo = aspenStartInfo};
            aspenProcess.Start();

            if (aspenProcess.HasExited)
            {
                throw new Exception(string.Format(
                                        "HysysEngine.exe exited rigth after starting it, process id: {0}",
                                        aspenProcess.Id));
            }
            return aspenProcess;
        }

        
        public static int GetSimulatorProcessId(object hyCase)
        {
            // Reads the case object's back-door variable :MultiCaseProcessId.0 and parses its
            // string value as the id of the engine process serving it.
            dynamic backDoorVariable = (hyCase as runtime.BackDoor).get_BackDoorVariable(":MultiCaseProcessId.0").Variable;
            return int.Parse((string)backDoorVariable.Value);
        }


        public static async Task<object> FindComObjectInRunningObjectTableAsync(int processId, Type hysystype, string filePath)
        {
            await Task.Delay(400);
            int counter = 150;
            do
            {
                // Candidates must match the file path; each is then asked for its process id and
                // compared with the expected one.
                List<object> comObjects = GetInstancesOfType(hysystype, filePath);

                if (comObjects != null)
                {
                    foreach (var comObject in comObjects)
                    {

                        int aProcessId = GetSimulatorProcessId(comObject);
                        if (processId.Equals(aProcessId))
                            return comObject;
                    }

                    await Task.Delay(400);
                }
                
            } while (counter-- > 0);
            return null;
        }

        /// <summary>
        /// Walks the Running Object Table one moniker at a time (Next returns 0 while it fetched
        /// one) and creates a bind context for each. It keeps the objects whose display name equals
        /// filePath, ignoring case. Returns null only when the table or its enumerator cannot be
        /// obtained, otherwise a list that may be empty.
        /// </summary>
        public static List<object> GetInstancesOfType(Type type, string filePath)
        {
            System.Runtime.InteropServices.ComTypes.IRunningObjectTable IRunObjectTable = null;
            GetRunningObjectTable(0, out IRunObjectTable);
            if(null == IRunObjectTable) return null;
            System.Runtime.InteropServices.ComTypes.IEnumMoniker IEnumMnkr = null;
            IRunObjectTable.EnumRunning(out IEnumMnkr);
            if(IEnumMnkr == null) return null;
            IEnumMnkr.Reset();
            List<Object> comObjects = new List<Object>();
            IntPtr pFetched=new IntPtr();
            System.Runtime.InteropServices.ComTypes.IMoniker[] monikers =
                new System.Runtime.InteropServices.ComTypes.IMoniker[1];
            while (IEnumMnkr.Next(1, monikers, pFetched) == 0)
            {
                System.Runtime.InteropServices.ComTypes.IBindCtx IBindCtx;
                CreateBindCtx(0, out IBindCtx);
                if (IBindCtx != null)
                {
                    string displayName;
                    Guid clsid;
                    monikers[0].GetClassID(out clsid);
                    monikers[0].GetDisplayName(IBindCtx, null, out displayName);
                    if(filePath.ToUpper().Equals(displayName.ToUpper()))
                    {
                    object comObject;
                    IRunObjectTable.GetObject(monikers[0], out comObject);
                    if (comObject != null) comObjects.Add(comObject);
                    }
                }
            }
            return comObjects;
        }
    }
}
