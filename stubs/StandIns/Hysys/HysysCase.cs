// Stand-in for a HYSYS engine's open case: reads a .hsc JSON case (Licenses, Streams, Operations,
// Variables), answers the MultiCase back-door monikers, solves with the plain model and keeps a
// placeholder engine process that Close or Application.Quit ends.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BelneLia.StandIns;
using Newtonsoft.Json;

namespace Belnelia.HYSYS
{
    public class HysysCase : SimulationCase, BackDoor, Solver
    {
        private static readonly Dictionary<string, string> Keywords = new Dictionary<string, string>
        {
            ["Temperature"] = PlainModel.Temp, ["Pressure"] = PlainModel.Pres, ["MassFlow"] = PlainModel.MassFlow,
        };

        private CaseFile Case { get; }
        private PlainModel Solution { get; set; }
        private Process Engine { get; }
        private Dictionary<string, CaseVariable> Variables { get; } = new Dictionary<string, CaseVariable>();
        private bool canSolve = true;

        public string FullName { get; }
        public Solver Solver => this;
        public object Application => new HysysApplication(this);
        public BackDoorVariables BackDoorVariable => new BackDoorVariables(this);
        /// <summary>
        /// Always false in this stub, which solves synchronously inside the calls that trigger a
        /// solve, whereas HYSYS reports true while its solver is running.
        /// </summary>
        public bool IsSolving => false;

        public HysysCase(string path)
        {
            FullName = path;
            // The case is read as JSON text, whereas a HYSYS .hsc case file is in HYSYS's own
            // binary format, not JSON.
            Case = JsonConvert.DeserializeObject<CaseFile>(File.ReadAllText(path));
            Engine = Process.Start(new ProcessStartInfo("sleep", "86400") { UseShellExecute = false });
            Solve();

            Text(":MultiCaseOpenedFile.0", "0");
            Text(":MultiCaseProcessId.0", Engine.Id.ToString());
            Flag("Boolean.411", ":MultiCaseLicenseInformation.0", () => new { LicenseList = Case.Licenses });
            Flag("Boolean.408", ":MultiCaseDefinitionCase.0", Structure);
            Flag("Boolean.396", ":MultiCaseConnectivity.0", Connectivity);
            Flag("Boolean.394", ":MultiCaseVars.0", () => VariableValues(Case.Variables));
            Text(":MulticaseCustomExtractionMonikers.0", "");
            Variables[":MulticaseCustomExtraction.0"] = new CaseVariable(() => JsonConvert.SerializeObject(VariableValues(CustomVariables())), null);
            Variables[":SpecifyInputVariables.0"] = new CaseVariable(() => "", SpecifyInputs);
        }

        public BackDoorVariableEntry get_BackDoorVariable(string moniker)
        {
            if (!Variables.TryGetValue(moniker, out var variable))
            {
                throw new ArgumentException("No back-door variable " + moniker);
            }
            return new BackDoorVariableEntry(variable);
        }

        /// <summary>
        /// Turning solving back on solves the case with the inputs given meanwhile.
        /// </summary>
        public bool CanSolve
        {
            get => canSolve;
            set
            {
                if (value && !canSolve)
                {
                    Solve();
                }
                canSolve = value;
            }
        }

        public int GetFlowsheetStatus(FlowSheetObjStatusFlag_enum statusFlag)
        {
            switch (statusFlag)
            {
                case FlowSheetObjStatusFlag_enum.FlowSheetObjStatus_ObjInError:
                    return Solution.BlocksInError.Count;
                case FlowSheetObjStatusFlag_enum.FlowSheetObjStatus_Unsolvable:
                    return Solution.BlocksUnsolvable.Count;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Writes the case with its current stream values.
        /// </summary>
        public void SaveCopyAs(string path, bool reserved)
        {
            foreach (var stream in Case.Streams.Where(s => Solution.Results.ContainsKey(s.Name)))
            {
                var values = Solution.Results[stream.Name];
                stream.Temperature = PlainModel.Format(values[PlainModel.Temp]);
                stream.Pressure = PlainModel.Format(values[PlainModel.Pres]);
                stream.MassFlow = PlainModel.Format(values[PlainModel.MassFlow]);
            }
            File.WriteAllText(path, JsonConvert.SerializeObject(Case, Formatting.Indented));
        }

        public void Close(bool saveChanges, object reserved)
        {
            if (!Engine.HasExited)
            {
                Engine.Kill();
                Engine.WaitForExit();
            }
        }

        private void Text(string moniker, string value)
        {
            Variables[moniker] = new CaseVariable(null, null) { Value = value };
        }

        /// <summary>
        /// Setting the boolean writes the JSON the factory makes into the text variable.
        /// </summary>
        private void Flag(string booleanMoniker, string textMoniker, Func<object> factory)
        {
            Text(textMoniker, "");
            Variables[booleanMoniker] = new CaseVariable(null, _ => Variables[textMoniker].Value = JsonConvert.SerializeObject(factory()));
        }

        private void Solve()
        {
            var model = new PlainModel();
            foreach (var operation in Case.Operations)
            {
                model.Blocks.Add(new ModelBlock { Name = operation.Name, Model = operation.Type, Inlets = operation.In, Outlets = operation.Out });
            }
            foreach (var stream in Case.Streams)
            {
                var given = new Dictionary<string, string> { [PlainModel.Temp] = stream.Temperature, [PlainModel.Pres] = stream.Pressure, [PlainModel.MassFlow] = stream.MassFlow };
                var feed = given.Where(v => v.Value != null).ToDictionary(v => v.Key, v => v.Value);
                if (feed.Count > 0 && !Case.Operations.Any(o => o.Out.Contains(stream.Name)))
                {
                    model.Feeds[stream.Name] = feed;
                }
            }
            Solution = model.Solve();
        }

        private object Structure()
        {
            var id = 0;
            var names = Case.Streams.Select(s => s.Name).Concat(Case.Operations.Select(o => o.Name));
            return new { SimulationObjects = names.Select(n => new { SimulationObjectId = ++id, Name = n, SimulationObjects = new object[0] }).ToList() };
        }

        private object Connectivity()
        {
            return new
            {
                SimulationObjectsTreeConectivity = Case.Operations.Select(o => new
                {
                    o.Name,
                    Streams = o.In.Select(s => new { Name = s, IsOutput = false }).Concat(o.Out.Select(s => new { Name = s, IsOutput = true })),
                }),
            };
        }

        private object VariableValues(IEnumerable<VariableData> variables)
        {
            return new { VariableValues = variables.Select(v => new { Value = CurrentValue(v.Identifier), VariableDefinition = v }) };
        }

        private string CurrentValue(string identifier)
        {
            var parts = identifier.Split('.');
            if (Solution.Results.TryGetValue(parts[0], out var values))
            {
                return PlainModel.Format(values[Keywords[parts[1]]]);
            }
            return Solution.Feeds.TryGetValue(parts[0], out var given) && given.TryGetValue(Keywords[parts[1]], out var value) ? value : null;
        }

        /// <summary>
        /// The variables "{id,identifier}{id,identifier}..." names.
        /// </summary>
        private IEnumerable<VariableData> CustomVariables()
        {
            return Regex.Matches(Variables[":MulticaseCustomExtractionMonikers.0"].Value, @"\{(\d+),([^}]*)\}").Cast<Match>()
                        .Select(m => new VariableData { VariableDefinitionId = int.Parse(m.Groups[1].Value), Identifier = m.Groups[2].Value, IsDependent = true });
        }

        /// <summary>
        /// Sets stream values from "{identifier,value,unit}{...}".
        /// </summary>
        private void SpecifyInputs(string inputs)
        {
            foreach (Match match in Regex.Matches(inputs, @"\{([^,}]*)\.([^.,}]*),([^,}]*),([^}]*)\}"))
            {
                var stream = Case.Streams.First(s => s.Name == match.Groups[1].Value);
                var value = match.Groups[3].Value;
                switch (match.Groups[2].Value)
                {
                    case "Temperature": stream.Temperature = value; break;
                    case "Pressure": stream.Pressure = value; break;
                    case "MassFlow": stream.MassFlow = value; break;
                    default: throw new ArgumentException("No stream variable " + match.Value);
                }
            }
            if (CanSolve)
            {
                Solve();
            }
        }

        private class CaseFile
        {
            public List<string> Licenses { get; set; } = new List<string>();
            public List<StreamData> Streams { get; set; } = new List<StreamData>();
            public List<OperationData> Operations { get; set; } = new List<OperationData>();
            public List<VariableData> Variables { get; set; } = new List<VariableData>();
        }

        private class StreamData
        {
            public string Name { get; set; }
            public string Temperature { get; set; }
            public string Pressure { get; set; }
            public string MassFlow { get; set; }
        }

        private class OperationData
        {
            public string Name { get; set; }
            public string Type { get; set; }
            public List<string> In { get; set; } = new List<string>();
            public List<string> Out { get; set; } = new List<string>();
        }

        private class VariableData
        {
            public int VariableDefinitionId { get; set; }
            public string Identifier { get; set; }
            public string Unit { get; set; }
            public bool IsDependent { get; set; }
        }

        public class HysysApplication
        {
            private HysysCase Owner { get; }

            internal HysysApplication(HysysCase owner)
            {
                Owner = owner;
            }

            public void Quit()
            {
                // Ends only this case's engine process, whereas HYSYS's Application.Quit closes
                // the whole application with all its open cases.
                Owner.Close(false, null);
            }
        }
    }

    /// <summary>
    /// A back-door variable: its Value reads and writes text, SetValue sets a flag or number.
    /// </summary>
    public class CaseVariable : TextVariable
    {
        private string value;
        private Func<string> Read { get; }
        private Action<string> Write { get; }

        public CaseVariable(Func<string> read, Action<string> write)
        {
            Read = read;
            Write = write;
        }

        public string Value
        {
            get => Read != null ? Read() : value;
            set
            {
                this.value = value;
                Write?.Invoke(value);
            }
        }

        public void SetValue(object newValue)
        {
            Value = Convert.ToString(newValue, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
