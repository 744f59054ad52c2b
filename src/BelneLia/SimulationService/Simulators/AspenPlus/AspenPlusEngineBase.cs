/*
 * Shared helpers for engine runners. They end a started process together with its direct children,
 * found through a WMI Win32_Process query. They build quoted arguments and run ids and read
 * install roots from the 64-bit HKLM view, caching results in a static dictionary shared by all
 * instances. The derived class assigns and starts AspenProcess, and Kill acts only once that has
 * happened.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace BelneLia.SimulationService.Simulators.AspenPlus
{
	public class AspenPlusEngineBase
	{
		protected Process AspenProcess { get; set; }

        protected AspenPlusEngineBase()
		{

		}

		public virtual void Kill()
		{
			int pid;
			try
			{
				// Id throws when no process was assigned or started, or it was disposed, and Kill
				// then returns without doing anything.
				pid = AspenProcess.Id;
			}
			catch
			{
				return;
			}
			
			// Children are killed before their parent; the callback returns true so that every
			// child is visited.
			ForEachChildProcess(pid, process =>
			{
				SafelyKillProcess(process);
				return true;
			});

			SafelyKillProcess(AspenProcess);
		}

		protected string Enquote(string str)
		{
			return $"\"{str}\"";
		}

		protected string GetRunIdFromInputPath(string inputFilePath)
		{
			// For C:\w\case1.inp this gives case1; only the last extension is removed, so a.b.inp
			// gives a.b.
			return Path.GetFileNameWithoutExtension(Path.GetFileName(inputFilePath));
		}

		protected string GetLicenseDeactivationString()
		{
			var utilities = MultiCaseServices.MultiCaseServicesUtilities.GetInstance();
			return utilities.GetLicenseDeactivationKey();
		}

		protected int FindApMainProcessId(int cmdId)
		{
			var result = -1;
			// Stops at the first direct child whose name starts with apmain; -1 is returned when
			// there is none.
			ForEachChildProcess(cmdId, process =>
			{
				if (process.ProcessName.StartsWith("apmain"))
				{
					result = process.Id;
					return false;
				}
				return true;
			});
			return result;
		}

		/// <summary>
		/// funct returns false to stop the walk, and each Process is disposed once its callback
		/// returns. Only direct children are visited, and a parent id of 0 visits nothing. A child
		/// that exits before GetProcessById is skipped.
		/// </summary>
		protected void ForEachChildProcess(int parentId, Func<Process, bool> funct)
		{
			if (parentId == 0)
				return;

			using (var mos = new ManagementObjectSearcher($"Select * From Win32_Process Where ParentProcessId={parentId}"))
			{
				using (var moc = mos.Get())
				{
					foreach (var o in moc)
					{
						var mo = (ManagementBaseObject)o;
						Process process;
						try
						{
							process = Process.GetProcessById(Convert.ToInt32(mo["ProcessID"]));
						}
						catch (ArgumentException)
						{
							// The child has exited between the query and this lookup.
							continue;
						}
						using (process)
						{
							if (!funct(process))
							{
								return;
							}
						}
					}
				}
			}
		}
		
		private void SafelyKillProcess(Process process)
		{
			try
			{
				if (process == null)
				{
					return;
				}
				// The caller's kill and the batch thread's may end the same process at once: one at a
				// time, so neither disposes it while the other is still killing it. A kill after the
				// dispose throws InvalidOperationException, as does a process that has already
				// exited; Mono reports one it has already reaped with Win32Exception.
				lock (process)
				{
					process.Kill();
					process.Dispose();
				}
			}
			catch (InvalidOperationException) { }
			catch (System.ComponentModel.Win32Exception) { }
		}

		protected static string GetAsptopRegPath(string sRegKey)
		{
			// Results are cached per key string, but an empty result is not cached, so a failed
			// lookup is tried again on the next call.
			if (_RegPaths.ContainsKey(sRegKey))
				return _RegPaths[sRegKey];

			var sAspenRootDir = string.Empty;
			var registryKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
			if (registryKey == null)
			{
				return string.Empty;
			}

			// CurVer's default value under the given key names the version; asptop is then read
			// from the subkey key\version\aplus.
			var currVer = registryKey.OpenSubKey(Path.Combine(sRegKey, "CurVer"));

			if (currVer != null)
			{
				var sVersion = currVer.GetValue("").ToString();
				if (!string.IsNullOrEmpty(sVersion))
				{
					var sRootPath = Path.Combine(sRegKey , sVersion, "aplus");
					registryKey = registryKey.OpenSubKey(sRootPath);
				}
				sAspenRootDir = registryKey.GetValue("asptop").ToString();
				_RegPaths.TryAdd(sRegKey, sAspenRootDir);
			}
			return sAspenRootDir;
        }

        private static ConcurrentDictionary<string, string> _RegPaths { get; set; } = new ConcurrentDictionary<string, string>();
    }
}
