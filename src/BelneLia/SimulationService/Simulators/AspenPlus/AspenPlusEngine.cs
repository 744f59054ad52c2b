/*
 * Runs aspen.exe as a child process on one input file and tracks the engine's worker process in
 * the diagnostics while it runs. On exit code 0 it also runs getridof.exe for the same run id and
 * returns the paths of the .ads and .sum files beside the input. Both executables are found under
 * install roots read through the base class's cached registry lookup. The .appdf from the first
 * successful run is remembered and copied beside the input of each later run.
 */
using System;
using System.Diagnostics;
using System.IO;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;

namespace BelneLia.SimulationService.Simulators.AspenPlus
{
	internal class AspenPlusEngine : AspenPlusEngineBase, IAspenPlusEngine
	{
        /// <summary>
        /// False until a run has succeeded, since AppdfPath starts null; File.Exists also gives
        /// false if the remembered file has since been removed.
        /// </summary>
        public bool SupportsEditRun => File.Exists(AppdfPath);

        private string AppdfPath { get; set; }
        public int InstanceId => EngineProcessId;

        private int EngineProcessId { get; set; }

        private DiagnosticTools.Diagnostics Diagnostics { get; set; }

        public AspenPlusEngine(DiagnosticTools.Diagnostics diagnostics)
		{
			Diagnostics = diagnostics;
        }

		public Result<APResult> RunEngine(string inputFilePath)
		{
			var asptopPath = GetAsptopRegPath(@"Software\BelneLia\Aspen Plus");
			if (string.IsNullOrEmpty(asptopPath))
				return Result.Fail<APResult>(null, "An A+ Engine registry key could not be found in this machine.");

			int exitCode;

			// For C:\w\case1.inp the run id is case1, and the arguments are the quoted path,
			// "case1", /MULTICASE and /UNIQUEAPPID with the key from the base class.
			var runId = GetRunIdFromInputPath(inputFilePath);
			var args = $"{Enquote(inputFilePath)} {Enquote(runId)} /MULTICASE /UNIQUEAPPID \"MULTICASE:{GetLicenseDeactivationString()}\"";
			var workingDirectory = Path.GetDirectoryName(inputFilePath);

            if (SupportsEditRun)
            {
                // C:\w\case1.inp receives C:\w\case1.appdf; File.Copy does not overwrite, so that
                // name must not exist yet.
                var appdfTargetPath = Path.ChangeExtension(inputFilePath, "appdf");
                File.Copy(AppdfPath, appdfTargetPath);
            }
  
            var aspenStartInfo = new ProcessStartInfo
			{
				FileName = Path.Combine(asptopPath, "xeq", "aspen.exe"),
				CreateNoWindow = true,
				UseShellExecute = false,
				Arguments = args,
				WorkingDirectory = workingDirectory
			};

			using (AspenProcess = new Process())
			{
				AspenProcess.StartInfo = aspenStartInfo;
				AspenProcess.Start();
				try
				{
					// Only direct children of aspen.exe whose name starts with apmain are
					// searched; -1 means none was found at that moment, and tracking is then
					// skipped.
					EngineProcessId = FindApMainProcessId(AspenProcess.Id);

					if (EngineProcessId != -1)
					{
						Diagnostics.Track(EngineProcessId);
					}

					AspenProcess.WaitForExit();
					exitCode = AspenProcess.ExitCode;
				}
				catch (Exception ex)
				{
					// Kill ends the started process's children and the process itself before the
					// run fails; the finally block still stops tracking.
					Kill();
					return Result.Fail<APResult>(null, "There was an exception while running runid " + runId + " A+ Engine: " + ex.Message);
				}
				finally
				{
					Diagnostics.StopTrackingForProcessId(EngineProcessId);
				}
			}

			if (exitCode == 0)
			{
                // Remembers this run's .appdf only when none is remembered yet, so every later run
                // reuses the first one.
                if (!SupportsEditRun)
				    AppdfPath = Path.ChangeExtension(inputFilePath, "appdf");
				RunGetridof(inputFilePath);
				return Result.Ok(new APResult(Path.ChangeExtension(inputFilePath, "ads"), Path.ChangeExtension(inputFilePath, "sum")));
			}

			return Result.Fail<APResult>(null, "There was an unexpected return code from A+ Engine.");

		}

		/// <summary>
		/// Returns false when the Aprsystem key gives no install root, otherwise true only for exit
		/// code 0; getridof.exe runs in the input's directory with the quoted run id and multicase.
		/// </summary>
		private bool RunGetridof(string inputFilePath)
		{
			var asprsystemPath = GetAsptopRegPath(@"Software\BelneLia\Aprsystem");
			if (string.IsNullOrEmpty(asprsystemPath))
				return false;

			int exitCode;

			var runId = GetRunIdFromInputPath(inputFilePath);
			var getridofStartInfo = new ProcessStartInfo
			{
				FileName = Path.Combine(asprsystemPath, "xeq", "getridof.exe"),
				CreateNoWindow = true,
				UseShellExecute = false,
				Arguments = $"{Enquote(runId)} multicase",
				WorkingDirectory = Path.GetDirectoryName(inputFilePath)
			};

			using (var p = Process.Start(getridofStartInfo))
			{
				p.WaitForExit();
				exitCode = p.ExitCode;
			}

			if (exitCode == 0)
			{
				return true;
			}

			return false;
		}
	}
}
