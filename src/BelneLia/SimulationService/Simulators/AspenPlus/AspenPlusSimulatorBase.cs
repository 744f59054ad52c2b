/*
 * Base for simulators built on an AspenPlusCase. It extracts the case structure and the block and
 * stream connectivity from the case's input file. It also copies embedded files into a workspace,
 * reads converged values from a summary file and an .ads file, and deletes temp and workspace
 * directories. Each instance takes a number from a static pool shared under SimIdsLock:
 * InitSimulatorProcessId takes it, OnDispose gives it back, and GetSimulatorProcessId reports it.
 * Connectivity names are qualified by the dotted path of their nested flowsheets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AspenPlusExtraction.InputParsing.InputData;
using BelneLia.AspenPlus.SummaryFile;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Extraction;
using BelneLia.SimulationService.Extraction.Input;
using Simulators.Simulators;

namespace BelneLia.SimulationService.Simulators.AspenPlus
{
    internal abstract class AspenPlusSimulatorBase : Simulator
    {
        /// <summary>
        /// Holds numbers given back by disposed simulators, which are reused before new ones are
        /// made; it is guarded by SimIdsLock together with APSimsCount.
        /// </summary>
        private static Queue<int> AvailableSimIds { get; set; } = new Queue<int>();
        private static object SimIdsLock = new object();

        protected AspenPlusCase BaseCase { get; set; }
        protected string WorkspaceDirectory { get; set; }
        private int APSimId { get; set; }
        private static int APSimsCount { get; set; }

        public override Result ExtractCaseStructure()
        {
            // Blocks on the task's Result; a null structure is reported as a failure, and
            // hierarchy references are fixed before the structure is returned.
            var caseStructure = BaseCase.RunAndExtractCaseStructure().Result;
            if (caseStructure != null)
            {
                caseStructure.FixHierarchyReferences();
                return Result.Ok(caseStructure);
            }

            return Result.Fail("Unable to extract case structure from summary and or ads file");
        }

        public override Result ExtractCaseConnectivity(ref SimulationCase simulationCase)
        {
            var objectsConnectivity = new ObjectsConnectivityList();
            ICollection<SimulationObjectsConnectivity> caseConnectivity;
            // Only InputFileException becomes a failed result; any other exception propagates to
            // the caller.
            try
            {
                var inputFlowsheet = BaseCase.InputFile.MainFlowsheet;
                FillObjectsConnectivityList(objectsConnectivity, inputFlowsheet);
                caseConnectivity = objectsConnectivity.BuildCaseConnectivity(ref simulationCase);
            }
            catch (InputFileException e)
            {
                return Result.Fail(e.Message);
            }
            return Result.Ok(caseConnectivity);
        }

        /// <summary>
        /// Copies each embedded file flat into workspaceDirectory under its own file name and
        /// returns true when there was at least one. dloptFile ends as the copy of the last .opt or
        /// .dlopt file in the list, or empty when there is none. Any copy failure, including an
        /// existing target name, is rethrown wrapped with both paths.
        /// </summary>
        protected bool SetupEmbeddedFilesWorkspace(string workspaceDirectory, out string dloptFile)
        {
            dloptFile = string.Empty;
            if (BaseCase.EmbeddedFiles.Any())
            {
                foreach (var embeddedFile in BaseCase.EmbeddedFiles)
                {
                    var embExtension = Path.GetExtension(embeddedFile);
                    var embFileName = Path.GetFileName(embeddedFile);
                    var embWorkspaceFile = Path.Combine(workspaceDirectory, embFileName);
                    try
                    {
                        File.Copy(embeddedFile, embWorkspaceFile);
                        if (embExtension.Equals(".opt", StringComparison.InvariantCultureIgnoreCase) ||
                            embExtension.Equals(".dlopt", StringComparison.InvariantCultureIgnoreCase))
                        {
                            dloptFile = embWorkspaceFile;
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("AspenPlusSimulator failed while trying to copy edr file " + embeddedFile + " to " + embWorkspaceFile, ex);
                    }
                }

                return true;
            }

            return false;
        }

        public override int GetSimulatorProcessId()
        {
            // This is the pooled number, not an operating system process id.
            return APSimId;
        }

        protected override void OnDispose(bool disposing)
        {
            IsDisposed = true;
            DeleteWorkspaceDirectory();
            // Once enqueued, the same number can go to the next simulator that calls
            // InitSimulatorProcessId.
            lock (SimIdsLock)
            {
                AvailableSimIds.Enqueue(APSimId);
            }
        }
        
        public override void Kill()
        {
            AspenPlusCase.Return(BaseCase);
            if (Directory.Exists(GeneratedTempFilePath))
            {
                Directory.Delete(GeneratedTempFilePath, true);
            }
            // GeneratedTempFilePath is reset to empty only after its directory is confirmed gone.
            if (!Directory.Exists(GeneratedTempFilePath))
            {
                GeneratedTempFilePath = string.Empty;
            }

            DeleteWorkspaceDirectory();
        }

        protected void DeleteWorkspaceDirectory()
        {
            // Any failure, such as a null path, a missing directory or a locked file, is
            // swallowed, so this cleanup does not throw.
            try
            {
                Directory.Delete(WorkspaceDirectory, true);
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Example: three simulators get 0, 1 and 2. After the one holding 1 is disposed, the next
        /// simulator gets 1 from the queue and the one after that gets 3.
        /// </summary>
        protected void InitSimulatorProcessId()
        {
            lock (SimIdsLock)
            {
                if (AvailableSimIds.Count > 0)
                {
                    APSimId = AvailableSimIds.Dequeue();
                }
                else
                {
                    APSimId = APSimsCount++;
                }
            }
        }

        protected ConvergedResult GetConvergedResult(string summaryFilePath, string adsPath)
        {
            var extractor = new AspenPlusExtractor(BaseCase.InputFile);
            var summaryDoc = SummaryFileDoc.ParseFile(summaryFilePath);
            var values = extractor.ExtractVariablesValues(summaryDoc, adsPath, VariablesToExtract);
            var isConverged = extractor.IsConverged(summaryDoc);

            // Returns null when no values were extracted, even though convergence was already
            // computed, so the flag only reaches callers together with values.
            if (values != null && values.Count > 0)
            {
                return new ConvergedResult()
                {
                    IsConverged = isConverged,
                    Values = values
                };
            }
            return null;
        }
        /// <summary>
        /// Adds an entry for each block of this flowsheet, then for each nested flowsheet adds an
        /// entry for the flowsheet itself and recurses with its dotted path. Example: top-level
        /// block B1 gives B1; nested flowsheet H1 gives H1; its block B2 gives H1.B2 with parent
        /// H1; H2 inside H1 gives H1.H2.
        /// </summary>
        private void FillObjectsConnectivityList(ObjectsConnectivityList objectsConnectivity, InputHierarchy inputFlowsheet, string currentFlowsheet = null)
        {
            var blocks = inputFlowsheet.GetAllFlowsheetBlocks();
            foreach (var block in blocks)
            {
                var flowsheetBlock = ConnectedBlockToTreeConectivity(block, currentFlowsheet);
                objectsConnectivity.SimulationObjectsTreeConectivity.Add(flowsheetBlock);
            }

            //InputHierarchies represent flowsheets here
            var flowsheets = inputFlowsheet.Hierarchies;
            foreach (var flowsheet in flowsheets)
            {
                var flowsheetConnectivity = ConnectedBlockToTreeConectivity(flowsheet, currentFlowsheet);
                objectsConnectivity.SimulationObjectsTreeConectivity.Add(flowsheetConnectivity);
                var currFlowsheet = string.IsNullOrEmpty(currentFlowsheet) ? flowsheet.Name : $"{currentFlowsheet}.{flowsheet.Name}";
                FillObjectsConnectivityList(objectsConnectivity, flowsheet, currFlowsheet);
            }
        }

        private SimulationObjectsTreeConectivity ConnectedBlockToTreeConectivity(InputConnectedBlock block, string currentFlowsheet = null)
        {
            // Block and stream names take the flowsheet path as a prefix, so stream S3 in H1
            // becomes H1.S3. At the top level there is no prefix and ParentFlowsheet is null;
            // input streams are listed before output streams.
            var prefix = string.IsNullOrEmpty(currentFlowsheet) ? string.Empty : $"{currentFlowsheet}.";
            var streams = new List<CxsStream>();
            foreach (var inputStream in block.InputStreams)
            {
                streams.Add(new CxsStream()
                {
                    Name = $"{prefix}{inputStream.Name}",
                    IsOutput = false
                });
            }

            foreach (var outputStream in block.OutputStreams)
            {
                streams.Add(new CxsStream()
                {
                    Name = $"{prefix}{outputStream.Name}",
                    IsOutput = true
                });
            }

            return new SimulationObjectsTreeConectivity
            {
                ParentFlowsheet = currentFlowsheet,
                Streams = streams,
                Name = $"{prefix}{block.Name}"
            };
        }
    }


}
