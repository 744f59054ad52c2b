/*
 * Drives one HYSYS simulation case through its back-door variables. Each extraction sets a Boolean
 * trigger moniker to 1, reads a text moniker whose value is JSON written by the case, and
 * deserializes it into entities. ExtractCaseStructure first waits while the opening flag reads
 * "1", then reads the licenses, rejecting EO and Dynamic, before it pulls the structure;
 * ExtractCaseConnectivity then links connectivity into that structure, passed by ref. Run waits
 * the same way, then ChangeInputAsync writes the inputs and polls until the solver stops;
 * ExtractVariablesValues then reads the values and the convergence. OnDispose closes the case,
 * quits the application, stops the process and deletes the temporary folder.
 */
using Belnelia.HYSYS;
using BelneLia.SimulationService.DiagnosticTools.Utils;
using BelneLia.SimulationService.Entities;
using Newtonsoft.Json;
using Simulators.Simulators;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SimulationCase = BelneLia.SimulationService.Entities.SimulationCase;

namespace BelneLia.SimulationService.Simulators
{
    /// <summary>
    /// Simulator for a single HYSYS case; every operation reaches the case through hyCase, so
    /// nothing works once OnDispose has set it to null.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class HysysSimulator : Simulator
    {
        #region VariablesMonikers

        /// <summary>
        /// Monikers that start with a colon are read as text variables holding JSON or plain
        /// values; each Boolean.N moniker is set to 1 just before its matching text variable is
        /// read.
        /// </summary>
        private string MultiCaseMonikerTextVariablePath_ExtractedSimulationJsonResults
        {
            get; set;
        } = ":MultiCaseDefinitionCase.0";

        private string MultiCaseMonikerBooleanVariablePath_AllowMulticaseExtraction
        {
            get; set;
        } = "Boolean.408";

        private string MultiCaseVariablesValues_Custom_List
        {
            get; set;
        } = ":MulticaseCustomExtractionMonikers.0";

        private string MulticaseVariableValues_Custom_Extracted
        {
            get; set;
        } = ":MulticaseCustomExtraction.0";

        private string MultiCaseMonikerVariablesValues_Extracted
        {
            get; set;
        } = ":MultiCaseVars.0";

        private string MultiCaseMonikerAllow_Multicase_VariableValues_Extraccion
        {
            get; set;
        } = "Boolean.394";

        private string MultiCaseVariablesValues_SpecifyInputVariables
        {
            get; set;
        } = ":SpecifyInputVariables.0";

        private string MultiCaseMonikerTextVariablePath_ExtractedSimulationJsonConnectivity
        {
            get; set;
        } = ":MultiCaseConnectivity.0";

        private string MultiCaseMonikerBooleanVariablePath_AllowConnectivityItems
        {
            get; set;
        } = "Boolean.396";

        private string SimulatorProcessId
        {
            get; set;
        } = ":MultiCaseProcessId.0";

        /// <summary>
        /// Reads "1" while the case is still loading; Run and ExtractCaseStructure poll it every
        /// 1250 ms for as long as it does.
        /// </summary>
        private string IsStillOpeningDocument
        {
            get; set;
        } = ":MultiCaseOpenedFile.0";
        private string AllowExtractionLicensesInformation
        {
            get; set;
        } = "Boolean.411";
        private string MultiCaseHysysLicensesInformation
        {
            get; set;
        } = ":MultiCaseLicenseInformation.0";
        #endregion

        #region Attributes

        /// <summary>
        /// Cast to BackDoor in GetCaseVariable; released and set to null in OnDispose, which also
        /// stops a second dispose from acting again.
        /// </summary>
        protected Belnelia.HYSYS.SimulationCase hyCase;

        #endregion

        #region Properties

        public bool IsAlive
        {
            get; set;
        }

        /// <summary>
        /// Only when this is true does WaitForSimulatorToClose poll for the process to exit.
        /// </summary>
        public bool IsConsumingLicenses
        {
            get; set;
        }

        /// <summary>
        /// Path of the base case as the caller knows it; used for export names, error messages and
        /// BaseCaseFilePath, while hyCase.FullName is the engine's own working file.
        /// </summary>
        private string OriginalBaseCaseName
        {
            get; set;
        }

        /// <summary>
        /// Captured from hyCase.FullName at construction, so it stays usable after hyCase is
        /// nulled; OnDispose deletes this file's whole directory.
        /// </summary>
        public string EngineTemporaryFilePath { get; internal set; }

        //Diccionary to save the licenses not supported
        private Dictionary<string, string> UnsupportedLicenses
        {
            get; set;
        }
        #endregion

        #region Constructors

        /// <summary>
        /// IsAlive starts true so Kill acts; UnsupportedLicenses maps display names (keys) to
        /// substrings searched for in the license JSON (values).
        /// </summary>
        public HysysSimulator(dynamic _hyCase, string originalBaseCase)
        {
            hyCase = _hyCase;
            OriginalBaseCaseName = originalBaseCase;
            EngineTemporaryFilePath = hyCase.FullName;
            IsAlive = true;
            //initialize the diccionary
            UnsupportedLicenses = new Dictionary<string, string>();
            //Add the license EO to be identified with the same name the user interface shows
            UnsupportedLicenses.Add("EO","SLM_HYSYS_EO");
            //Add the license Dynamic to be identified with the same name the user interface shows
            UnsupportedLicenses.Add("Dynamic", "SLM_HYSYS_Dynamic");
        }
        #endregion

        #region PublicMethods

        /// <summary>
        /// Returns the variable from Hysys BackDoorVariable
        /// </summary>
        /// <param name="monikerVariable">Moniker of the variable</param>
        private dynamic GetCaseVariable(string monikerVariable)
        {
            // Casts the case to BackDoor, indexes it by moniker and returns the Variable wrapper
            // as dynamic, so callers can call SetValue or read and write Value.
            return ((BackDoor)hyCase).BackDoorVariable[monikerVariable].Variable;
        }

        /// <summary>
        /// Extracts the results and convergence of the Hysys case
        /// </summary>
        /// <returns>Converged indicator and the values extracted from the case</returns>
        public override Result ExtractVariablesValues()
        {
            bool hysysIsConverged = false;
            bool isCustomVariable = false;
            ICollection<VariableValue> currentVariableValues;

            try
            {
                // The values trigger is set before either branch, so both the custom and the
                // default extraction see it enabled.
                dynamic extractionCaseVariable = GetCaseVariable(MultiCaseMonikerAllow_Multicase_VariableValues_Extraccion);
                extractionCaseVariable.SetValue(1);

                // With a null VariablesToExtract the null-conditional yields null, and null > 0 is
                // false, so the default moniker is used.
                if(this.VariablesToExtract?.Count() > 0)
                {
                    //Set the Moniker and Variable variables
                    TextVariable listVariableToEdit = GetCaseVariable(MultiCaseVariablesValues_Custom_List);

                    //Build a string with the structure is ELEMENT_ID,VARIABLE_MONIKER
                    var builder = new StringBuilder();
                    foreach(var variable in VariablesToExtract)
                    {
                        // Each entry becomes {id,identifier} with no separator between entries;
                        // ids 7 and 9 with identifiers "T" and "P" give "{7,T}{9,P}".
                        builder.Append($"{{{ variable.VariableDefinitionId},");
                        builder.Append(variable.Identifier + "}");
                    }
                    listVariableToEdit.Value = builder.ToString();

                    //Set the flag to extract customized variables
                    extractionCaseVariable = GetCaseVariable(MulticaseVariableValues_Custom_Extracted);
                    isCustomVariable = true;
                }
                else
                {
                    extractionCaseVariable = GetCaseVariable(MultiCaseMonikerVariablesValues_Extracted);
                }

                //Deserialize the Json String and save the result in a List of VariableValue
                var variableValueData = JsonConvert.DeserializeObject<SetVariableValues>((string) extractionCaseVariable.Value);
                currentVariableValues = variableValueData.VariableValues;

                //Update the boolean with the convergence flag
                hysysIsConverged = GetRunConvergenceStatus();
            }
            catch (Exception e)
            {
                // Only the outer and first inner exception are used: their messages are joined
                // with no separator, and the inner stack replaces the outer one.
                string message = e.Message;
                string stack = e.StackTrace;
                if (e.InnerException != null)
                {
                    message += e.InnerException.Message;
                    stack = e.InnerException.StackTrace;
                }
                
                return Result.Fail($"Error: {message}, stack: {stack}");
            }

             // IsCustom tells the caller whether the values came from the custom list or from the
             // default extraction.
             return Result.Ok(new ConvergedResult() { IsConverged = hysysIsConverged, Values = currentVariableValues, IsCustom = isCustomVariable});
        }

        public override Result ExtractCaseStructure()
        {
            SimulationCase output;
            string json = null;

            try
            {

                //If still opening the case wait until case is loaded to extract
                while(GetCaseVariable(IsStillOpeningDocument).Value == "1")
                {
                    Thread.Sleep(1250);
                }
                //Extract the licenses
                string licenses = ExtractLicensesInformation();

                //Extract the case structure
                
                dynamic extractionCaseVariable = GetCaseVariable(MultiCaseMonikerBooleanVariablePath_AllowMulticaseExtraction);
                extractionCaseVariable.SetValue(1);

                var jsonValuesCaseVariable = GetCaseVariable(MultiCaseMonikerTextVariablePath_ExtractedSimulationJsonResults);
                json = jsonValuesCaseVariable.Value;

                // Deserializes with RequireObjectPropertiesContractResolver; a
                // JsonSerializationException from this step is handled by re-reading the same text
                // as an error message.
                JsonSerializerSettings settings = new JsonSerializerSettings { ContractResolver = new RequireObjectPropertiesContractResolver() };
                output = JsonConvert.DeserializeObject<SimulationCase>(json, settings);
                output.SimCaseLicenses = licenses;
                output.FixHierarchyReferences();
                output.CaseType = "Hysys";
                output.BaseCaseFilePath = this.OriginalBaseCaseName;
                // The case name is the file name of the engine's full path.
                output.CaseName = Path.GetFileName(this.hyCase.FullName);
            }
            catch (JsonSerializationException)
            {
                // When the text does not fit SimulationCase, it is read as HysysErrorMessage and
                // its ErrorMessage is returned; this catch must stay ahead of the JsonException
                // one because JsonSerializationException derives from it.
                dynamic errorJson = JsonConvert.DeserializeObject<HysysErrorMessage>(json);
                return Result.Fail(errorJson.ErrorMessage);
            }
            catch (JsonException ex)
            {
                return Result.Fail(ex.Message);
            }
            catch (NotSupportedException ex)
            {
                // Reached from the unsupported-license check in ExtractLicensesInformation.
                return Result.Fail(ex.Message);
            }

            return Result.Ok(output);
        }

        /// <summary>
        /// The case comes in by ref and is passed on by ref to BuildCaseConnectivity, so any change
        /// it makes reaches the caller; only JsonException is turned into Fail.
        /// </summary>
        public override Result ExtractCaseConnectivity(ref SimulationCase simulationCase)
        {
            ICollection<SimulationObjectsConnectivity> connectivityTree;
            try
            {
                //Extract the Connectivity
                dynamic extractionCaseVariable = GetCaseVariable(MultiCaseMonikerBooleanVariablePath_AllowConnectivityItems);
                extractionCaseVariable.SetValue(1);

                var jsonValuesCaseVariable = GetCaseVariable(MultiCaseMonikerTextVariablePath_ExtractedSimulationJsonConnectivity);
                string jsonValues = jsonValuesCaseVariable.Value;
                var connectivityCounts = JsonConvert.DeserializeObject<ObjectsConnectivityList>(jsonValues);
                connectivityTree  = connectivityCounts.BuildCaseConnectivity(ref simulationCase);
               
            }
            catch(JsonException ex)
            {
                return Result.Fail(ex.Message);
            }

            return Result.Ok(connectivityTree);
        }

        /// <summary>
        /// Extract the information of Licenses of a case
        /// </summary>
        protected string ExtractLicensesInformation()
        {
            dynamic extractionLicensesCaseVariable = GetCaseVariable(AllowExtractionLicensesInformation);
            extractionLicensesCaseVariable.SetValue(1);

            dynamic getDataCaseVariable = GetCaseVariable(MultiCaseHysysLicensesInformation);
            var licenseStructure = (string)getDataCaseVariable.Value;
            //Create the list to save the names of the licenses used by the case that are not supported
            List<string> UnsupportedLicensesToDisplay = new List<string>();
            bool noRestrictedLicenseFlag = true;
            //Check if the license is not supported and set the flag to show in UI
            foreach (var licenseUnsupported in UnsupportedLicenses)
            {
                // A substring match over the raw JSON text, so a value found anywhere in it
                // counts; every unsupported license found is collected before the throw.
                if (licenseStructure.Contains(licenseUnsupported.Value))
                {
                    noRestrictedLicenseFlag = false;
                    UnsupportedLicensesToDisplay.Add(licenseUnsupported.Key);
                }
            }
            //Send a not supported exception
            if (!noRestrictedLicenseFlag)
            {
                var licensesNotSupportedString = String.Join(",", UnsupportedLicensesToDisplay);
                // Keys are joined with commas, so a case using both gives "EO,Dynamic" or
                // "Dynamic,EO" in the message, together with the base case file name.
                throw new NotSupportedException("Simulation case extraction failed: The case \"" + Path.GetFileName(OriginalBaseCaseName) + "\" has an incompatible configuration. Reason: " + licensesNotSupportedString + " simulations are not supported.");
            }

            //Deserialize licenses and fill in License Object
            var licenseData = JsonConvert.DeserializeObject<LicensesUsed>(licenseStructure);
            List<string> licenses = licenseData.LicenseList;

            var licensesArray = licenses.ToArray();
            // An empty license list is treated as a failure rather than as a case with no
            // licenses.
            if (licensesArray.Count() < 1)
            {
                throw new Exception("Unable to retrieve licenses from case");
            }

            // Licenses are joined one per line; ["A","B"] gives "A\nB", stored in SimCaseLicenses.
            return string.Join("\n",licensesArray);
        }
        /// <summary>
        /// Create a copy of the case with modified
        /// </summary>
        /// <param name="tempFolder">destination Folder to copy the case</param>
        /// <param name="suffix">Suffix used in the name of the file</param>
        public Result ExportFiles(string tempFolder, string suffix)
        {
            // The name comes from the original base case plus the suffix, with the engine file's
            // extension; base "C:\x\Plant.hsc", suffix "_1" and engine file "w.hsc" give
            // tempFolder\Plant_1.hsc.
            var newFile = Path.Combine(tempFolder, Path.GetFileNameWithoutExtension(OriginalBaseCaseName) + suffix+ Path.GetExtension(hyCase.FullName));

            // Removing a leftover file first means the File.Exists check after saving can only see
            // the new copy; a failure to delete it propagates, since this is outside the try.
            if (File.Exists(newFile))
            {
                File.Delete(newFile);
            }

            string message="";
            try
            {
                hyCase.SaveCopyAs(newFile, false);

                if (File.Exists(newFile))
                {
                    // GeneratedTempFilePath is set only once the copy is confirmed on disk.
                    GeneratedTempFilePath = newFile;
                    return Result.Ok();
                }
                else
                {
                    message = "Temporary File not Generated";
                }
            }
            catch (Exception e)
            {

                message = e.Message;
            }

            return Result.Fail(message);

        }

        public override int GetSimulatorProcessId()
        {
            var variableData = GetCaseVariable(SimulatorProcessId);
            string idValue = variableData.Value;

            // The case stores the id as text; Int32.Parse throws if it is not a number.
            return Int32.Parse(idValue);
        }
        public override Result Run(Entities.Run hyRun)
        {
            while (GetCaseVariable(IsStillOpeningDocument).Value == "1")
            {
                Thread.Sleep(1250);
            }
             // Blocks the caller until ChangeInputAsync finishes, including its wait for the
             // solver.
             return ChangeInputAsync(GetInputVariables(hyRun)).Result;
        }
        public async Task<Result> ChangeInputAsync(ICollection<VariableValue> inputVariables)
        {
            // Solving is switched off before the input string is written and on again right after,
            // so the case solves once with all inputs applied.
            hyCase.Solver.CanSolve = false;
          
            TextVariable dataVariable = GetCaseVariable(MultiCaseVariablesValues_SpecifyInputVariables);

            // Create the string with the values to SetValuesToTheCase
            var builder = new StringBuilder();
            foreach (var variable in inputVariables)
            {
                // Each input becomes {identifier,value,unit}; identifier "P", value 5 and unit
                // "bar" give "{P,5,bar}".
                builder.Append("{" + variable.VariableDefinition.Identifier + ",");
                builder.Append(variable.Value + ",");
                builder.Append(variable.VariableDefinition.Unit + "}");
            }

            bool valueChanged = false;
            string error = String.Empty;
            try
            {
                dataVariable.Value = builder.ToString();
                hyCase.Solver.CanSolve = true;
                // Set before polling, so an exception thrown while polling still ends in Ok; if
                // the assignment itself throws, CanSolve stays false and the error message is
                // returned.
                valueChanged = true;
                // Polls every 50 ms until the solver reports it is no longer solving.
                while (hyCase.Solver.IsSolving)
                {
                    await Task.Delay(50);
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }

            if (!valueChanged)
            {
                return Result.Fail(error);
            }

            return Result.Ok();
        }
        #endregion

        #region ProtecteMethods

        protected override void OnDispose(bool disposing)
        {
            if (disposing && hyCase != null)
            {

                // The application is taken from the case before closing it, so Quit can still be
                // called afterwards.
                dynamic application = hyCase.Application;
                hyCase.Close(false, Type.Missing);
                application?.Quit();

                // Only waits when IsConsumingLicenses is set; otherwise it goes straight on to
                // release the case.
                WaitForSimulatorToClose();
                // Only a COM case has a runtime wrapper to release.
                if (Marshal.IsComObject(hyCase))
                {
                    Marshal.ReleaseComObject(hyCase);
                }
                hyCase = null;

                // A process still running after Quit and the wait is killed.
                if (IsProcessAlive())
                {
                    Kill();
                }

                if (File.Exists(EngineTemporaryFilePath))
                {
                    // Deletes the whole folder that holds the engine's temporary file,
                    // recursively, and only if that file still exists.
                    Directory.Delete(Path.GetDirectoryName(EngineTemporaryFilePath), true);
                }
            }

        }

        /// <summary>
        /// Checks at most 11 times, about one second apart: loopIndex++ &lt; 10 passes for 0
        /// through 9 and fails at 10, and the loop stops early once the process is gone.
        /// </summary>
        protected void WaitForSimulatorToClose()
        {
            if (IsConsumingLicenses)
            {
                bool isStillOpen;
                int loopIndex = 0;
                do
                {
                    isStillOpen = GetSimulatorProcess() != null;

                    if (isStillOpen)
                    {
                        Thread.Sleep(1000);
                    }

                    if (!isStillOpen) break;
                } while (loopIndex++ < 10);
            }
        }

        public override void Kill()
        {
            // IsAlive is set to false whether or not the process was found or killed, so a second
            // call does nothing.
            if (IsAlive)
            {
                var simulatorProcess = GetSimulatorProcess();
                bool hanged = false;
                if (simulatorProcess != null)
                {
                    try
                    {
                        // A process that has already exited is logged as hanged, and Kill is still
                        // attempted; any exception is logged rather than rethrown.
                        if (simulatorProcess.HasExited)
                        {
                            Console.WriteLine($"HysysEngine process {simulatorProcess.Id} hanged");
                            hanged = true;
                        }

                        simulatorProcess.Kill();
                    }
                    catch (System.InvalidOperationException ioe)
                    {
                        Console.WriteLine($"Invalid operation, with HysysEngine process {simulatorProcess.Id}, {ioe}");
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Error while killing a simulator: " + e.Message + ", " + (hanged ? "hanged" : ""));
                    }
                }

                this.IsAlive = false;
            }
        }

        protected Process GetSimulatorProcess()
        {
            // Scans all running processes for ProcessId and returns null if none matches.
            return Process.GetProcesses().FirstOrDefault(pr => pr.Id == ProcessId);
        }

        protected bool ChangeValue(object bdVariable, string newValue, string typeNewValue)
        {

            // A boxed bool is refused without being changed.
            if (bdVariable is bool)
            { 
                return false;
            }

            // Only the exact string "Double" parses as double; any other type name parses as int,
            // and both parses use the current culture.
            if (typeNewValue == "Double")
            {
                ((dynamic)bdVariable).SetValue(double.Parse(newValue));
            }
            else
            {
                ((dynamic)bdVariable).SetValue(int.Parse(newValue));
            }

            return true;
        }

        public bool GetRunConvergenceStatus()
        {
            //Check the status of the Run with the next constants
            // At least one object is unsolvable  16
            // At least one object has errors     2
            // At least one object is impacted    8
            if (hyCase.GetFlowsheetStatus(FlowSheetObjStatusFlag_enum.FlowSheetObjStatus_Unsolvable) > 0)
            {
                return false;
            }

            if (hyCase.GetFlowsheetStatus(FlowSheetObjStatusFlag_enum.FlowSheetObjStatus_ObjInError) > 0)
            {
                return false;
            }

            if (hyCase.GetFlowsheetStatus(FlowSheetObjStatusFlag_enum.FlowSheetObjStatus_ObjImpacted) > 0)
            {
                return false;
            }
            return true;
        }
        #endregion
    }
}
