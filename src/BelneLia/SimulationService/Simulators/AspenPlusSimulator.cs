/*
 * Runs a single Aspen Plus case at a time and extracts its converged results. `Run` writes an
 * edited copy of the base input into a per-run temp workspace, runs the engine on it, and
 * remembers the output file paths. `ExtractVariablesValues` then reads those paths, so it must be
 * called after `Run`. `ExtractionWork` only groups a run with its summary and ads file paths.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using BelneLia.SimulationService.DiagnosticTools;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Extraction;
using BelneLia.SimulationService.Simulators.AspenPlus;
using BelneLia.SimulationService.Extraction.Input;

namespace BelneLia.SimulationService.Simulators
{
    internal class ExtractionWork
    {
        public Run Run { get; private set; }
        public string SummaryFilePath { get; private set; }
        public string AdsPath { get; private set; }

        public ExtractionWork(Run run, string summaryFilePath, string adsPath)
        {
            Run = run;
            SummaryFilePath = summaryFilePath;
            AdsPath = adsPath;
        }
    }


    [ExcludeFromCodeCoverage]
    internal class AspenPlusSimulator : AspenPlusSimulatorBase
    {
        private IAspenPlusEngine APEngine { get; set; }
        private string LocalInputFilePath { get; set; }
        private string SummaryFilePath { get; set; }
        private string AdsPath { get; set; }

        public AspenPlusSimulator(AspenPlusCase baseCase, Diagnostics diagnostics)
        {
            Diagnostics = diagnostics;
            APEngine = new AspenPlusEngine(Diagnostics);
            BaseCase = baseCase;

            InitSimulatorProcessId();
        }

        /// <summary>
        /// On failure both paths become empty strings, so a later call to `ExtractVariablesValues`
        /// finds no files and returns "Output files not found" instead of reading stale output from
        /// an earlier run.
        /// </summary>
        public override Result Run(Run run)
        {
            SetupRunWorkspace(run);
            var result = APEngine.RunEngine(LocalInputFilePath);
            if(result.Success)
            {
                SummaryFilePath = result.Value.SummaryFilePath;
                AdsPath = result.Value.AdsPath;
            }
            else
            {
                SummaryFilePath = String.Empty;
                AdsPath = String.Empty;
            }
            return result;
        }

        public override Result ExtractVariablesValues()
        {
            if (File.Exists(SummaryFilePath) && File.Exists(AdsPath))
            {
                var converged = GetConvergedResult(SummaryFilePath, AdsPath);
                if (converged != null)
                {
                    return Result.Ok(converged);
                }
                return Result.Fail("Unable to extract variable values from files in " + Path.GetDirectoryName(SummaryFilePath));
            }
            return Result.Fail("Output files not found");
        }

        public override void Kill()
        {
            APEngine.Kill();
            base.Kill();
        }

        /// <summary>
        /// The directory name comes only from the base and run ids, so a repeated run reuses the
        /// same folder. `CreateDirectory` does nothing when the folder exists, and `WriteAllText`
        /// replaces the earlier input.
        /// </summary>
        private void SetupRunWorkspace(Run run)
        {
            var runName = $"{BaseCase.RunId}_{run.RunId}";
            WorkspaceDirectory = Path.Combine(Path.GetTempPath(), "AP_" + runName);
            LocalInputFilePath = Path.Combine(WorkspaceDirectory, runName + ".inp");

            Directory.CreateDirectory(WorkspaceDirectory);

            string changedInput;
            var editableInput = BaseCase.GetEditableInput(run);
            // Engines that support edit runs receive only the changed values; others get a full
            // input file with the values replaced.
            if (APEngine.SupportsEditRun)
            { changedInput = editableInput.ChangeValuesEditInput(run.VariableValues); }
            else
            { changedInput = editableInput.ChangeValuesFullInput(run.VariableValues); }
            File.WriteAllText(LocalInputFilePath, changedInput);

            SetupEmbeddedFilesWorkspace(WorkspaceDirectory, out string dloptFile);
        }
    }
}
