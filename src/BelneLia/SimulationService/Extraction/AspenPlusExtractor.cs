/*
 * Builds service entities from one Aspen Plus case. ExtractVariablesValues makes two lookups for
 * each requested definition: the .ads file maps a result path to a record number, and the summary
 * maps that record to a value. ExtractBaseSimulationCase walks the main flowsheet of the InputFile
 * given at construction. That flowsheet is only read on first use, so a malformed flowsheet throws
 * InputFileException from this call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AspenPlusExtraction.InputParsing.InputData;
using BelneLia.AspenPlus.SummaryFile;
using BelneLia.SimulationService.Entities;
using BelneLia.SimulationService.Extraction.Input;

namespace BelneLia.SimulationService.Extraction
{
    /// <summary>
    /// Reads a case's structure from its input file and result values from its summary and .ads
    /// files: the .ads gives each result path a record, the summary each record a value.
    /// </summary>
    public class AspenPlusExtractor
    {
        private InputFile InputFile { get; set; }

        public AspenPlusExtractor(InputFile inputFile)
        {
            InputFile = inputFile;
        }

        public ICollection<VariableValue> ExtractVariablesValues(SummaryFileDoc summaryFile, string adsPath, ICollection<VariableDefinition> variableDefinitions)
        {
            // Each .ads line is split at its first space into record and path, e.g. "12
            // \Data\Streams\FEED\Output\TEMP". Lines without a space are skipped, a non-numeric
            // record throws FormatException, and a repeated path throws ArgumentException.
            var records = File.ReadLines(adsPath).Select(l => l.Split(new[] { ' ' }, 2)).Where(r => r.Length == 2)
                              .ToDictionary(r => r[1], r => int.Parse(r[0]));
            var values = new List<VariableValue>();
            foreach (var definition in variableDefinitions ?? new List<VariableDefinition>())
            {
                // A definition missing from either lookup is left out silently, so fewer values
                // than definitions may come back.
                if (records.TryGetValue(definition.Identifier, out var record) && summaryFile.Values.TryGetValue(record, out var value))
                {
                    values.Add(new VariableValue { Value = value, VariableDefinition = definition });
                }
            }
            return values;
        }

        public bool IsConverged(SummaryFileDoc summaryFile)
        {
            return summaryFile.Status == 0;
        }

        /// <summary>
        /// One object for every block, hierarchy and stream of the flowsheet; a hierarchy holds the
        /// objects of its own flowsheet.
        /// </summary>
        public SimulationCase ExtractBaseSimulationCase(AspenPlusCxsCase cxsCase, string summaryFilePath, string adsFilePath)
        {
            var simulationCase = new SimulationCase
            {
                CaseName = cxsCase.RunId,
                CaseType = "AspenPlus",
                BaseCaseFilePath = Path.ChangeExtension(summaryFilePath, "apw"),
            };
            // Passed by ref through the recursion, so ids stay unique across the whole object tree
            // and start at 1.
            var lastId = 0;
            AddFlowsheetObjects(simulationCase.SimulationObjects, InputFile.MainFlowsheet, ref lastId);
            return simulationCase;
        }

        private static void AddFlowsheetObjects(ICollection<SimulationObject> objects, InputHierarchy flowsheet, ref int lastId)
        {
            // Within one flowsheet the order is blocks, then hierarchies (each followed at once by
            // its nested objects), then streams. Blocks B1 and B2 and a hierarchy H holding only
            // block C1 give B1=1, B2=2, H=3, C1=4, and then this level's streams.
            var blocks = flowsheet.GetAllFlowsheetBlocks();
            foreach (var block in blocks)
            {
                objects.Add(new SimulationObject { SimulationObjectId = ++lastId, Name = block.Name });
            }
            foreach (var hierarchy in flowsheet.Hierarchies)
            {
                var hierarchyObject = new SimulationObject { SimulationObjectId = ++lastId, Name = hierarchy.Name };
                objects.Add(hierarchyObject);
                AddFlowsheetObjects(hierarchyObject.SimulationObjects, hierarchy, ref lastId);
            }
            // Streams come from the connections of both blocks and hierarchies and are
            // deduplicated by name, so a stream joining two blocks appears once; a stream that
            // also shows inside a hierarchy gets a second object there.
            var streams = blocks.Concat(flowsheet.Hierarchies).SelectMany(b => b.InputStreams.Concat(b.OutputStreams)).Select(s => s.Name).Distinct();
            foreach (var stream in streams)
            {
                objects.Add(new SimulationObject { SimulationObjectId = ++lastId, Name = stream });
            }
        }
    }
}
