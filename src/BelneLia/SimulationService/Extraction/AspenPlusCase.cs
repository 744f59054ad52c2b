/*
 * Wraps one simulation case file so it can be prepared, run and mined for results, with instances
 * shared per scenario execution request through a counted static cache that Create and Return keep
 * under one lock. Construction only resolves paths, adopts an existing input file and lists
 * embedded files. The costly work comes later, when RunAndExtractCaseStructure runs or InputFile
 * or InputFilePath is first read: the case is opened through an AspenPlusCxsCase, an .apwz archive
 * is unpacked if needed, and the .inp input is exported and validated before the case is saved as
 * .apw and run. GetEditableInput builds on that prepared input and exports contrast input files
 * from a scratch copy of the case so the InputEditor can locate variables. CaseFilePath is
 * changing state: unpacking and saving repoint it, and every later step derives its file names
 * from it.
 */
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Extraction.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace BelneLia.SimulationService.Extraction
{
    public class AspenPlusCase
    {
        /// <summary>
        /// Subfolder of CaseDirectory that TryFindEmbeddedFiles reads and HandleIfApwzFile fills
        /// with copies of extracted files.
        /// </summary>
        private static string EMBEDDED_FILES_DIRECTORY = "Embedded";
        private static object CreationLock = new object();
        /// <summary>
        /// Shared instances keyed by scenario execution request id, each with the number of Create
        /// calls not yet matched by Return.
        /// </summary>
        private static Dictionary<Guid, AspenPlusCaseElement> CachedCases = new Dictionary<Guid, AspenPlusCaseElement>();
        /// <summary>
        /// Archive entries with these extensions are taken as the case itself; the comparison
        /// ignores case.
        /// </summary>
        private static List<string> CaseExtensions = new List<string> { ".bkp", ".apw" };
        /// <summary>
        /// Archive entries with this extension are neither taken as the case nor extracted.
        /// </summary>
        private static List<string> ExcludedExtensions = new List<string> { ".backup" };
        /// <summary>
        /// Read by ValidateInputFile: a paragraph whose name starts with UnitType and whose content
        /// contains UnsupportedContent makes validation fail with UnsupportedReason.
        /// </summary>
        private static List<UnsupportedTerm> UnsupportedTerms = new List<UnsupportedTerm> 
        {
            new UnsupportedTerm
            {
                UnitType = "CALCULATOR",
                UnsupportedContent = "CALCXL",
                UnsupportedReason = "Calculator blocks that have their calculation method set to Excel are not currently supported.",
            },
            new UnsupportedTerm
            {
                UnitType = "SIM-OPTIONS",
                UnsupportedContent = "PARADIGM=EO",
                UnsupportedReason = "EO simulations are not currently supported.",
            },
        };

        public string CaseFilePath { get; private set; }
        public string RunId { get; private set; }
        public string CaseDirectory { get; private set;  }

        private string _InputFilePath;
        /// <summary>
        /// Reading this may open and run the case through DoInputSetupAndRunIfNecessary, which
        /// blocks the caller until that finishes.
        /// </summary>
        public string InputFilePath {
            get
            {
                DoInputSetupAndRunIfNecessary();
                return _InputFilePath;
            }
            private set
            {
                _InputFilePath = value;   
            }
        }
        public string AdsFilePath { get; private set; }
        public string SummaryFilePath { get; private set; }
        public Guid ScenarioExecutionRequestId { get; private set; }
        public List<string> EmbeddedFiles { get; private set; }

        private InputFile _InputFile;
        /// <summary>
        /// Has the same lazy setup and run as InputFilePath; ValidateInputFile and the extractor
        /// both read the input through this getter.
        /// </summary>
        public InputFile InputFile {
            get
            {
                DoInputSetupAndRunIfNecessary();
                return _InputFile;
            }
            private set
            {
                _InputFile = value;
            }
        }
        public InputEditor InputEditor { get; private set; }
        private AspenPlusCxsCase AspenPlusCxsCase { get; set; }
        private List<string> ExecutionErrors { get; set; }

        /// <summary>
        /// For a known request id, returns the cached instance and raises its count. Otherwise it
        /// builds a new case and caches it with count 1 unless the id is the default Guid, so
        /// callers with the default id always get a new, uncached instance. Example: two Create
        /// calls with one id share a case at count 2.
        /// </summary>
        public static AspenPlusCase Create(string baseCaseFilePath, Guid scenarioExecutionRequestId)
        {
            AspenPlusCase newCase;
            // Creation and Return share one lock, so the shared dictionary is touched by one at a
            // time.
            lock (CreationLock)
            {
                if (CachedCases.ContainsKey(scenarioExecutionRequestId))
                {
                    var existing = CachedCases[scenarioExecutionRequestId];
                    existing.Count += 1;
                    newCase = existing.Case;
                }
                else
                {
                    newCase = new AspenPlusCase(baseCaseFilePath, scenarioExecutionRequestId);
                    if (scenarioExecutionRequestId != default)
                    {
                        var caseElement = new AspenPlusCaseElement
                        {
                            Case = newCase,
                            Count = 1,
                        };
                        CachedCases.Add(scenarioExecutionRequestId, caseElement);
                    }
                }
            }
            return newCase;
        }

        /// <summary>
        /// Undoes one Create: the count drops by one, and the entry leaves the cache at zero, so
        /// the next Create for that id builds a new case. Nothing is disposed or deleted, and
        /// unknown or default ids are ignored. Example: 2 → 1 keeps the case shared, and 1 → 0
        /// removes it.
        /// </summary>
        public static void Return(AspenPlusCase baseCase)
        {
            var scenarioExecutionRequestId = baseCase.ScenarioExecutionRequestId;
            lock (CreationLock)
            {
                if (scenarioExecutionRequestId != default && CachedCases.ContainsKey(scenarioExecutionRequestId))
                {
                    var caseElement = CachedCases[scenarioExecutionRequestId];
                    caseElement.Count -= 1;
                    if (caseElement.Count <= 0)
                    {
                        CachedCases.Remove(scenarioExecutionRequestId);
                    }
                }
            }
        }

        /// <summary>
        /// Prefers an .apw file beside the given path: for C:\w\case.bkp it uses C:\w\case.apw when
        /// that file exists. SetupInputFile runs here without an open case, so it only adopts an
        /// .inp already on disk and otherwise leaves InputFile unset for lazy setup.
        /// </summary>
        private AspenPlusCase(string baseCaseFilePath, Guid scenarioExecutionRequestId)
        {
            ScenarioExecutionRequestId = scenarioExecutionRequestId;
            var apwCaseFilePath = Path.ChangeExtension(baseCaseFilePath, "apw");

            if (File.Exists(apwCaseFilePath))
            {
                CaseFilePath = apwCaseFilePath;
            }
            else
            {
                CaseFilePath = baseCaseFilePath;
            }

            // RunId (case.apw → case) names the case in the error messages below.
            RunId = Path.GetFileNameWithoutExtension(CaseFilePath);
            CaseDirectory = Path.GetDirectoryName(CaseFilePath);

            InputEditor = new InputEditor();
            ExecutionErrors = new List<string>();

            SetupInputFile();
            // Only the top level of the Embedded subfolder is listed; an absent folder gives an
            // empty list, which HandleIfApwzFile can later add to.
            if(TryFindEmbeddedFiles(out var embeddedFiles))
            {
                EmbeddedFiles = embeddedFiles;
            }
            else
            {
                EmbeddedFiles = new List<string>();
            }
        }

        public InputEditor GetEditableInput(Run run)
        {
            return GetEditableInput(new[] { run });
        }

        /// <summary>
        /// Only the first run's values are sampled, on a copy, since contrasting redraws them. The
        /// contrast exports run only when the editor cannot yet change these values, and the lock
        /// keeps concurrent callers from contrasting the same case twice.
        /// </summary>
        public InputEditor GetEditableInput(IEnumerable<Run> runs)
        {
            var sampleVariableValues = ContrastInputHelper.MakeVarValuesCopy(ContrastInputHelper.GetVariableValuesFromRuns(runs));
            lock (InputEditor)
            {
                // Makes sure the input exists before the editor is asked about it; the InputEditor
                // lock is re-entered here on the same thread, which Monitor allows.
                DoInputSetupAndRunIfNecessary();
                if (!InputEditor.CanChangeValues(sampleVariableValues))
                {
                    // The first contrast pass overwrites redrawn values inside
                    // sampleVariableValues, so the editor receives exactly the values written to
                    // contrast 1.
                    var (contrast1FilePath, contrast2FilePath, editInputFile) = GetContrastFilesPaths(sampleVariableValues);
                    InputEditor.IdentifyVariablesThroughContrast(sampleVariableValues, contrast1FilePath, contrast2FilePath, editInputFile);
                }
            }
            return InputEditor;
        }

        /// <summary>
        /// Unlike the lazy path, this always reopens, revalidates and reruns the case. In the same
        /// open session it then exports the .sum and .ads result files and hands them, with the
        /// input file, to AspenPlusExtractor. The returned case carries the comma-joined license
        /// feature list. A failing step throws, and DoUsingCxsCaseAsync disposes the open case
        /// either way.
        /// </summary>
        public async Task<SimulationCase> RunAndExtractCaseStructure()
        {
            SimulationCase result = null;
            // Unpacking comes first so that the case opened below is the extracted file and not
            // the archive.
            HandleIfApwzFile();
            await DoUsingCxsCaseAsync(async cxsCase =>
            {
                await DoInputSetupAndRun(cxsCase);
                ExportBaseResultsFiles(cxsCase);

                string licensesInfo = ExtractLicensesInformation(cxsCase);

                AspenPlusExtractor extractor = new AspenPlusExtractor(InputFile);
                result = extractor.ExtractBaseSimulationCase(cxsCase, SummaryFilePath, AdsFilePath);
                result.SimCaseLicenses = licensesInfo;
            });
            return result;
        }

        /// <summary>
        /// Opens CaseFilePath, or filePath when it is given, and disposes the case once the
        /// action's task completes, including when it throws.
        /// </summary>
        private async Task DoUsingCxsCaseAsync(Func<AspenPlusCxsCase, Task> action, string filePath = null)
        {
            using (var cxsCase = new AspenPlusCxsCase(filePath ?? CaseFilePath))
            {
                await action(cxsCase);
            }
        }

        /// <summary>
        /// The input is exported from the case as loaded and validated; only then is the case saved
        /// as .apw and run. Both steps come before the first await, so when called from
        /// DoInputSetupAndRunIfNecessary the InputFile read in ValidateInputFile re-enters the held
        /// lock on the same thread.
        /// </summary>
        private async Task DoInputSetupAndRun(AspenPlusCxsCase cxsCase)
        {
            SetupInputFile(cxsCase);
            ValidateInputFile();
            await DoInitialApwRun(cxsCase);
        }

        /// <summary>
        /// Does nothing when an input file is loaded and its .inp still exists on disk. Otherwise
        /// it unpacks, opens, sets up and runs the case synchronously, blocking on Wait while it
        /// holds the lock.
        /// </summary>
        private void DoInputSetupAndRunIfNecessary()
        {
            // The lock GetEditableInput takes: concurrent callers wait for one setup and run.
            lock (InputEditor)
            {
                if (_InputFile != null && File.Exists(_InputFilePath))
                {
                    return;
                }

                HandleIfApwzFile();
                DoUsingCxsCaseAsync(async cxsCase =>
                {
                    await DoInputSetupAndRun(cxsCase);
                }).Wait();
            }
        }

        /// <summary>
        /// A failed status check throws before the CXS save, so a case that did not yield results
        /// is not saved.
        /// </summary>
        private async Task DoInitialApwRun(AspenPlusCxsCase cxsCase)
        {
            await SaveCaseAsApw(cxsCase);

            await cxsCase.RunCaseThroughCxs(true);
            ThrowIfIncorrectStatus(cxsCase);
            await cxsCase.Save(CxsSaveType.CXS, "");
        }

        /// <summary>
        /// Only cases not already of type APPDF are resaved; the resave moves CaseFilePath to the
        /// .apw name (case.bkp → case.apw), so later opens and derived file names use that file.
        /// </summary>
        public async Task SaveCaseAsApw(AspenPlusCxsCase cxsCase)
        {
            if (cxsCase.FileType != AspenPlusFileType.APPDF)
            {
                CaseFilePath = Path.ChangeExtension(CaseFilePath, "apw");
                await cxsCase.Save(CxsSaveType.APPDF, CaseFilePath);
            }
        }

        private void ThrowIfIncorrectStatus(AspenPlusCxsCase cxsCase)
        {
            // Success means a status_code that parses as the integer 0 or 2; any other value,
            // including non-numeric text, falls through to the exceptions below. Example: "1"
            // throws.
            if (int.TryParse(cxsCase.CxsGet("Top.AppModel", "status_code").ToString(), out var status))
            {
                switch (status)
                {
                    case 0:
                    case 2:
                        return;
                }
            }

            var baseStatusMessage = "The attached simulation " + cxsCase.RunId + " didn't yield results after running.";
            // Collected execution errors are preferred in the message; without them, the case's
            // Status is reported.
            if (cxsCase.ExecutionErrors.Any())
            {
                throw new APBaseCaseException(baseStatusMessage + " Execution errors:\n " + string.Join("\n", cxsCase.ExecutionErrors));
            }
            throw new APBaseCaseException(baseStatusMessage + " Status: " + cxsCase.Status);
        }

        /// <summary>
        /// Builds a comma-separated feature list that always starts with the fixed first entry. The
        /// action's text is cut at its first '=' and split on '$', and each piece with exactly
        /// three '|' fields adds SLM_ plus its first field. Example: F1|a|b$F2|c=x gives the fixed
        /// entry, then SLM_F1; F2 has two fields and is dropped.
        /// </summary>
        private string ExtractLicensesInformation(AspenPlusCxsCase cxsCase)
        {
            var licErrorFeatures = new List<string> { "SLM_AspenPlus" };

            var licenseOutPutInfo = cxsCase.InvokeCxsAction("DCGetLicenseInfo").ToString().Split('=').First().Split(new[] { '$' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (var licenseInfo in licenseOutPutInfo)
            {
                string[] licenseFeatures = licenseInfo.Split('|');
                if (licenseFeatures.Length == 3)
                    licErrorFeatures.Add("SLM_" + licenseFeatures.First());
            }

            return string.Join(",", licErrorFeatures);
        }

        /// <summary>
        /// With an open case, exports the input next to the case (C:\w\case.apw → C:\w\case.inp)
        /// and fails if that file does not appear. Without one, it only adopts an .inp already on
        /// disk. Any failure, including the one thrown just below, is rethrown as a new
        /// APBaseCaseException that keeps only its message and inner exception.
        /// </summary>
        private void SetupInputFile(AspenPlusCxsCase cxsCase = null)
        {
            string caseName = Path.ChangeExtension(CaseFilePath, null);
            string inputFileName = Path.ChangeExtension(caseName, "inp");
            if (cxsCase != null)
            {
                try
                {
                    cxsCase.ExportFiles(CustomCxsExportActions.SimulationInputFile, caseName);

                    if (!File.Exists(inputFileName))
                    {
                        throw new APBaseCaseException("Unable to export input file from the attached A+ case " + RunId + ".");
                    }
                }
                catch (Exception e)
                {
                    throw new APBaseCaseException(e.Message, e.InnerException);
                }
            }
            else if (!File.Exists(inputFileName))
            {
                return;
            }

            // Assigning through the private setters skips the lazy getters, which would start
            // another setup and run.
            InputFilePath = inputFileName;

            InputFile = new InputFile(inputFileName);
        }

        private bool TryFindEmbeddedFiles(out List<string> embeddedFiles)
        {
            var embeddedFilesDirectory = Path.Combine(CaseDirectory, EMBEDDED_FILES_DIRECTORY);

            if (Directory.Exists(embeddedFilesDirectory))
            {
                embeddedFiles = new List<string>(Directory.EnumerateFiles(embeddedFilesDirectory));
                return true;
            }
            embeddedFiles = new List<string>();
            return false;
        }

        /// <summary>
        /// Paths are set only when both .sum and .ads exist after export; otherwise it throws and
        /// the earlier values stay. Failures are rewrapped as in SetupInputFile.
        /// </summary>
        private void ExportBaseResultsFiles(AspenPlusCxsCase cxsCase)
        {
            var summaryCaseName = Path.ChangeExtension(CaseFilePath, null);
            var summaryFilePath = Path.ChangeExtension(summaryCaseName, "sum");
            var adsFilePath = Path.ChangeExtension(summaryCaseName, "ads");

            try
            {
                cxsCase.ExportFiles(CustomCxsExportActions.SummaryAndStructuralFiles, summaryCaseName);

                if (File.Exists(summaryFilePath) && File.Exists(adsFilePath))
                {
                    SummaryFilePath = summaryFilePath;
                    AdsFilePath = adsFilePath;
                }
                else
                {
                    throw new APBaseCaseException("Unable to extract results from the attached A+ case " + CaseFilePath + ".");
                }
            }
            catch (Exception e)
            {
                throw new APBaseCaseException(e.Message, e.InnerException);
            }
        }

        /// <summary>
        /// Works on copies of the case and its .appdf sibling in a folder named after the request
        /// id under the case directory, so the case itself is not edited. Two extensions are
        /// stripped from the name, so case.apw and case.x.apw both give case_contrast1.inp,
        /// case_contrast2.inp and case_edit.inp. The .inp outputs stay; the copies are deleted
        /// afterwards, and deletion failures are ignored.
        /// </summary>
        private (string contrast1FilePath, string contrast2FilePath, string editInputFile) GetContrastFilesPaths(IEnumerable<VariableValue> variableValues)
        {
            var caseDirectory = Path.GetDirectoryName(CaseFilePath);
            var scenarioExecutionRequestDirectory = Path.Combine(caseDirectory, ScenarioExecutionRequestId.ToString());

            var caseName = Path.ChangeExtension(Path.GetFileName(CaseFilePath), null);
            caseName = Path.ChangeExtension(caseName, null);

            string contrast1FilePath = Path.Combine(scenarioExecutionRequestDirectory, (caseName + "_contrast1.inp"));
            string contrast2FilePath = Path.Combine(scenarioExecutionRequestDirectory, (caseName + "_contrast2.inp"));
            string editInputFile = Path.Combine(scenarioExecutionRequestDirectory, (caseName + "_edit.inp"));

            var caseFileName = Path.GetFileName(CaseFilePath);
            var caseFilePathInContrastDirectory = Path.Combine(scenarioExecutionRequestDirectory, caseFileName);
            var appdfFilePathInContrastDirectory = Path.ChangeExtension(caseFilePathInContrastDirectory, "appdf");
            // An existing folder is reused, and copies from an earlier call are overwritten.
            Directory.CreateDirectory(scenarioExecutionRequestDirectory);
            File.Copy(CaseFilePath, caseFilePathInContrastDirectory, true);
            File.Copy(Path.ChangeExtension(CaseFilePath, "appdf"), appdfFilePathInContrastDirectory, true);

            DoUsingCxsCaseAsync(async cxsCase =>
            {
                // The first pass redraws values that equal their base value or an already accepted
                // value, writing the new values into variableValues' own objects.
                var contrastedVariableValues = ContrastInputHelper.PrepareVariablesForContrast(variableValues);

                cxsCase.ChangeCXSInput(ContrastInputHelper.VariableValuesToCxsVariables(contrastedVariableValues));
                cxsCase.ExportFiles(CustomCxsExportActions.SimulationInputFile, contrast1FilePath);

                // This copy is taken after the first pass, so each copy equals its contrast-1
                // counterpart. With contrast 1 as the comparison set, every variable is therefore
                // redrawn, to values distinct from contrast 1, from one another and from each base
                // value.
                var variableValuesContrast2 = ContrastInputHelper.MakeVarValuesCopy(variableValues);
                var contrastedVariableValues2 = ContrastInputHelper.PrepareVariablesForContrast(variableValuesContrast2, contrastedVariableValues);
                cxsCase.ChangeCXSInput(ContrastInputHelper.VariableValuesToCxsVariables(contrastedVariableValues2));
                cxsCase.ExportFiles(CustomCxsExportActions.SimulationInputFile, contrast2FilePath);

                // The edit file is exported last, after both contrast changes are applied to the
                // open copy.
                cxsCase.ExportFiles(CustomCxsExportActions.InputFileSpssOptions, editInputFile);
            }, filePath: caseFilePathInContrastDirectory).Wait();

            try
            {
                File.Delete(caseFilePathInContrastDirectory);
                File.Delete(appdfFilePathInContrastDirectory);
            }
            catch { }

            return (contrast1FilePath, contrast2FilePath, editInputFile);
        }

        /// <summary>
        /// Unpacks an .apwz archive into the case directory; the extension match ignores case. A
        /// file entry ending in .bkp or .apw is extracted under the case's own name (case.apwz →
        /// case.bkp), and CaseFilePath is repointed to it, so later calls find no .apwz and skip
        /// this. Other entries, except .backup, keep their archive paths, are listed in
        /// EmbeddedFiles, then copied flat into the Embedded subfolder, where same-named files
        /// overwrite each other. Entries with an empty Name, such as folder entries, are skipped.
        /// </summary>
        private void HandleIfApwzFile()
        {
            if (Path.GetExtension(CaseFilePath).Equals(".apwz", StringComparison.InvariantCultureIgnoreCase))
            {
                using (var apwzFile = File.Open(CaseFilePath, FileMode.Open))
                using (var archive = new ZipArchive(apwzFile))
                {
                    foreach (var entry in archive.Entries)
                    {
                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            var entryExtension = Path.GetExtension(entry.Name);
                            if (CaseExtensions.Any(ce => ce.Equals(entryExtension, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                var newName = Path.GetFileName(Path.ChangeExtension(CaseFilePath, entryExtension));
                                CaseFilePath = ExtractToWorkspace(entry, newName);
                            }
                            else if (!ExcludedExtensions.Any(eoi => eoi.Equals(entryExtension, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                var embeddedFile = ExtractToWorkspace(entry, null);
                                if (!string.IsNullOrEmpty(embeddedFile))
                                {
                                    EmbeddedFiles.Add(embeddedFile);
                                }
                            }
                        }
                    }
                }

                if (EmbeddedFiles.Any())
                {
                    string embeddedFilesDirectory = Path.Combine(CaseDirectory, EMBEDDED_FILES_DIRECTORY);
                    Directory.CreateDirectory(embeddedFilesDirectory);
                    foreach (var embeddedFile in EmbeddedFiles)
                    {
                        var embeddedFileName = Path.GetFileName(embeddedFile);
                        var embeddedFileNameInDir = Path.Combine(embeddedFilesDirectory, embeddedFileName);
                        File.Copy(embeddedFile, embeddedFileNameInDir, true);
                    }
                }
            }

            // Extracts one entry under the case directory, or under a fixed folder in local
            // application data when its archive folder starts with a name in
            // AppDataEmbeddedFolders. Entries sent there return an empty string and are not
            // listed. The entry's folder and target file must both resolve inside the working
            // folder, so a path that climbs out with .. is rejected. ExtractToFile does not
            // overwrite, so an existing target also ends in APBaseCaseException.
            string ExtractToWorkspace(ZipArchiveEntry entry, string newName)
            {
                var windowsAppStoreRestrictedFile = false;
                // Removing the name leaves the archive folder part, e.g. HybridModels/m1/model.dat
                // → HybridModels/m1/.
                var directories = entry.FullName.Replace(entry.Name, "");
                string workingDirectory = CaseDirectory;
                if (!string.IsNullOrEmpty(directories))
                {
                    if (AppDataEmbeddedFolders.Any(aef => directories.StartsWith(aef)))
                    {
                        windowsAppStoreRestrictedFile = true;
                        workingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelneLia", "AES");
                    }
                    var entryDirectory = Path.Combine(workingDirectory, directories);
                    if (!IsPathInsideDirectory(entryDirectory, workingDirectory))
                    {
                        throw new APBaseCaseException("There was a " + Path.GetExtension(entry.Name) + " file \"" + entry.FullName + "\" file found in attached apwz file " + RunId + " but it could not be extracted.");
                    }
                    Directory.CreateDirectory(entryDirectory);
                }
                var fileName = Path.Combine(workingDirectory, newName ?? entry.FullName);
                if (!IsPathInsideDirectory(fileName, workingDirectory))
                {
                    throw new APBaseCaseException("There was a " + Path.GetExtension(entry.Name) + " file \"" + entry.FullName + "\" file found in attached apwz file " + RunId + " but it could not be extracted.");
                }
                try
                {
                    entry.ExtractToFile(fileName);
                }
                catch (Exception e)
                {
                    throw new APBaseCaseException("There was a " + Path.GetExtension(entry.Name) + " file \"" + entry.FullName + "\" file found in attached apwz file " + RunId + " but it could not be extracted.", e);
                }

                return windowsAppStoreRestrictedFile ? string.Empty : fileName;
            }
        }

        /// <summary>
        /// Archive folder prefixes, matched case-sensitively, whose entries go to local application
        /// data instead of the case directory.
        /// </summary>
        private List<string> AppDataEmbeddedFolders = new List<string>
        {
            "HybridModels"
        };

        /// <summary>
        /// Compares fully resolved paths, ignoring case, against the directory with a trailing
        /// separator added, so C:\wx\a is not inside C:\w, while the directory itself counts as
        /// inside. Empty inputs resolve to the current directory. Example: C:\w\..\x.txt resolves
        /// to C:\x.txt, which is outside C:\w.
        /// </summary>
        private static bool IsPathInsideDirectory(string path, string directory)
        {
            var separator = Path.DirectorySeparatorChar.ToString();
            var fullDirectory = Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory);
            if (!fullDirectory.EndsWith(separator))
            {
                fullDirectory += separator;
            }
            var fullPath = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            if (!fullPath.EndsWith(separator) && string.Equals(fullPath + separator, fullDirectory, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws on the first matching paragraph, checking terms in UnsupportedTerms order.
        /// Example: a paragraph named CALCULATOR C-1 whose content contains CALCXL fails with the
        /// Excel reason.
        /// </summary>
        private void ValidateInputFile()
        {
            var paragraphs = InputFile.Paragraphs;
            foreach (var unsupportedTerm in UnsupportedTerms)
            {
                foreach (var paragraph in paragraphs.FindAll(p => p.CompleteName.StartsWith(unsupportedTerm.UnitType)))
                {
                    if (paragraph != null && paragraph.Content.Contains(unsupportedTerm.UnsupportedContent))
                    {
                        throw new APBaseCaseException("Simulation case extraction failed: The case " + RunId + " has a block named \"" + paragraph.CompleteName + "\" that has an incompatible configuration. Reason: " + unsupportedTerm.UnsupportedReason);
                    }
                }
            }
        }

        /// <summary>
        /// Cache entry: the shared case and how many Create calls still hold it.
        /// </summary>
        private class AspenPlusCaseElement
        {
            public AspenPlusCase Case { get; set; }
            public int Count { get; set; }
        }

        private class UnsupportedTerm
        {
            public string UnitType { get; set; }
            public string UnsupportedContent { get; set; }
            public string UnsupportedReason { get; set; }
        }
    }

    /// <summary>
    /// Carries case-level failures such as a bad run status, missing exports, unsupported blocks
    /// and archive entries that cannot be extracted; the protected constructor supports
    /// serialization.
    /// </summary>
    public class APBaseCaseException : Exception
    {
        public APBaseCaseException()
        {
        }

        public APBaseCaseException(string message)
            : base(message)
        {
        }

        public APBaseCaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected APBaseCaseException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context) { }
    }
}
