using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.Tests
{
    /// <summary>
    /// Aspen Plus cases in the stand-ins' input language, and variables on them.
    /// </summary>
    internal static class SampleCases
    {
        /// <summary>
        /// Two feeds mixed, heated to 80, then through hierarchy H1: PROD = 150, 80, 1.5.
        /// </summary>
        public const string MixHeat = @"TITLE 'Two feeds mixed, then heated'
FLOWSHEET
    BLOCK MIX IN=FEED1 FEED2 OUT=S3
    BLOCK HEAT IN=S3 OUT=S4
    BLOCK H1 IN=S4 OUT=PROD
STREAM FEED1
    TEMP=25 PRES=2 MASS-FLOW=100
STREAM FEED2
    TEMP=60 PRES=1.5 MASS-FLOW=50
BLOCK MIX MIXER
BLOCK HEAT HEATER
    PARAM TEMP=80
HIERARCHY H1
FLOWSHEET
    BLOCK COOL IN=IN1 OUT=OUT1
BLOCK COOL HEATER
    PARAM TEMP=40
ENDHIERARCHY H1
";

        /// <summary>
        /// Each call uses a new folder, so tests that reuse a file name never collide.
        /// </summary>
        public static string Write(string fileName, string text)
        {
            var path = Path.Combine(StandInsFixture.NewFolder(), fileName);
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Inputs default to the range 1 to 500 with an empty unit.
        /// </summary>
        public static VariableDefinition Input(int id, string path, string baseValue, string min = "1", string max = "500")
        {
            return new VariableDefinition { VariableDefinitionId = id, Identifier = path, BaseValue = baseValue, MinValue = min, MaxValue = max, Unit = "" };
        }

        /// <summary>
        /// Identifiers follow the stream output path form. For example, Result(5, "PROD", "TEMP")
        /// gives \Data\Streams\PROD\Output\TEMP.
        /// </summary>
        public static VariableDefinition Result(int id, string stream, string keyword)
        {
            return new VariableDefinition { VariableDefinitionId = id, IsDependent = true, Identifier = $@"\Data\Streams\{stream}\Output\{keyword}" };
        }

        /// <summary>
        /// Values keep the order of the pairs given.
        /// </summary>
        public static Run Run(int runId, params (VariableDefinition definition, string value)[] values)
        {
            return new Run { RunId = runId, VariableValues = values.Select(v => new VariableValue { VariableDefinition = v.definition, Value = v.value }).ToList() };
        }

        public static Dictionary<string, double> ValuesByPath(IEnumerable<VariableValue> values)
        {
            // Parsing uses the invariant culture, so "46.6" reads the same on any machine. A
            // duplicate identifier makes ToDictionary throw, and a non-numeric value makes
            // double.Parse throw.
            return values.ToDictionary(v => v.VariableDefinition.Identifier, v => double.Parse(v.Value, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
