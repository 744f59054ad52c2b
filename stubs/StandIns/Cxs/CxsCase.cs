// Stand-in for the Aspen Plus CXS automation: opens a case file (input-language text), sets its
// inputs by path, solves it with the plain model, and saves and exports it.
using System;
using System.IO;
using System.Linq;
using BelneLia.StandIns;

namespace BelneLia.AspenPlus.Cxs
{
    public class CxsCase : IDisposable
    {
        private string CasePath { get; set; }
        private AspenInput Input { get; set; }
        private PlainModel LastSolve { get; set; }

        public CxsCase(string casePath)
        {
            CasePath = casePath;
            Input = AspenInput.Read(casePath);
        }

        public int StatusCode => LastSolve?.Status ?? -1;

        public string[] Errors => LastSolve?.Errors.ToArray() ?? new string[0];

        public void SetInput(string variablePath, string value)
        {
            Input.SetValue(variablePath, value);
        }

        public void Run()
        {
            LastSolve = Input.BuildModel();
        }

        public object Get(string node, string attribute)
        {
            if (node == "Top.AppModel" && attribute == "status_code")
            {
                return StatusCode;
            }
            throw new ArgumentException($"No attribute {attribute} at {node}");
        }

        /// <summary>
        /// DCGetLicenseInfo gives "MODEL|1|1" for each block model the case uses, joined by '$'.
        /// </summary>
        public object Invoke(string action)
        {
            if (action == "DCGetLicenseInfo")
            {
                return string.Join("$", Input.Models.Select(m => m + "|1|1"));
            }
            throw new ArgumentException("No action " + action);
        }

        /// <summary>
        /// Writes the case to the path (in place with none) and its .appdf beside it.
        /// </summary>
        public void Save(string path = null)
        {
            CasePath = string.IsNullOrEmpty(path) ? CasePath : path;
            File.WriteAllText(CasePath, Input.Text);
            File.WriteAllText(Path.ChangeExtension(CasePath, "appdf"), Input.Text);
        }

        public void ExportInput(string path)
        {
            File.WriteAllText(path, Input.Text);
        }

        /// <summary>
        /// The .sum and .ads of the last solve, named after the given path.
        /// </summary>
        public void ExportResults(string path)
        {
            ResultFiles.Write(LastSolve, path + ".sum", path + ".ads");
        }

        /// <summary>
        /// The edit input: the STREAM and BLOCK paragraphs only.
        /// </summary>
        public void ExportEditInput(string path)
        {
            var edit = new AspenInput();
            edit.Paragraphs.AddRange(Input.Paragraphs.Where(p => p.Words[0] == "STREAM" || p.Words[0] == "BLOCK"));
            File.WriteAllText(path, edit.Text);
        }

        public void Dispose()
        {
            Input = null;
        }
    }
}
