using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using BelneLia.AspenPlus.Cxs;

namespace BelneLia.SimulationService.Extraction
{
    public enum CustomCxsExportActions
    {
        SimulationInputFile,
        SummaryAndStructuralFiles,
        InputFileSpssOptions,
    }

    public enum CxsSaveType
    {
        CXS,
        APPDF,
    }

    public enum AspenPlusFileType
    {
        BKP,
        APPDF,
    }

    /// <summary>
    /// An input value to set through CXS: Path is the variable's input path.
    /// </summary>
    public class CxsVariable
    {
        public string Value { get; set; }
        public string Unit { get; set; }
        public string Path { get; set; }
    }

    /// <summary>
    /// A case opened through the Aspen Plus CXS automation.
    /// </summary>
    public class AspenPlusCxsCase : IDisposable
    {
        private CxsCase CxsCase { get; set; }

        public string RunId { get; private set; }
        public AspenPlusFileType FileType { get; private set; }
        public List<string> ExecutionErrors { get; private set; } = new List<string>();

        /// <summary>
        /// The status code of the last run.
        /// </summary>
        public int Status => CxsCase.StatusCode;

        public AspenPlusCxsCase(string caseFilePath)
        {
            CxsCase = new CxsCase(caseFilePath);
            RunId = Path.GetFileNameWithoutExtension(caseFilePath);
            FileType = Path.GetExtension(caseFilePath).Equals(".apw", StringComparison.OrdinalIgnoreCase) ? AspenPlusFileType.APPDF : AspenPlusFileType.BKP;
        }

        /// <summary>
        /// The input file goes to the path with extension .inp, the results to the path's .sum and
        /// .ads, the edit input to the path itself.
        /// </summary>
        public void ExportFiles(CustomCxsExportActions action, string path)
        {
            switch (action)
            {
                case CustomCxsExportActions.SimulationInputFile:
                    CxsCase.ExportInput(Path.ChangeExtension(path, "inp"));
                    break;
                case CustomCxsExportActions.SummaryAndStructuralFiles:
                    CxsCase.ExportResults(path);
                    break;
                case CustomCxsExportActions.InputFileSpssOptions:
                    CxsCase.ExportEditInput(path);
                    break;
            }
        }

        public Task RunCaseThroughCxs(bool waitForResults)
        {
            CxsCase.Run();
            ExecutionErrors = CxsCase.Errors.ToList();
            return Task.CompletedTask;
        }

        /// <summary>
        /// APPDF saves the case as the given .apw with its .appdf beside it; CXS saves it in place.
        /// </summary>
        public Task Save(CxsSaveType saveType, string path)
        {
            CxsCase.Save(saveType == CxsSaveType.APPDF ? path : null);
            return Task.CompletedTask;
        }

        public object CxsGet(string node, string attribute)
        {
            return CxsCase.Get(node, attribute);
        }

        public object InvokeCxsAction(string action)
        {
            return CxsCase.Invoke(action);
        }

        public void ChangeCXSInput(List<CxsVariable> variables)
        {
            foreach (var variable in variables)
            {
                CxsCase.SetInput(variable.Path, variable.Value);
            }
        }

        public void Dispose()
        {
            CxsCase.Dispose();
        }
    }
}
