using System.Collections.Generic;
using System.Linq;

namespace AspenPlusExtraction.InputParsing.InputData
{
    public class InputStream
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// A block as a FLOWSHEET paragraph connects it: its name and its inlet and outlet streams.
    /// </summary>
    public class InputConnectedBlock
    {
        public string Name { get; set; }
        public List<InputStream> InputStreams { get; set; } = new List<InputStream>();
        public List<InputStream> OutputStreams { get; set; } = new List<InputStream>();
    }

    /// <summary>
    /// A flowsheet: the main one, or a HIERARCHY section, which is connected to its parent as a
    /// block of the parent's FLOWSHEET.
    /// </summary>
    public class InputHierarchy : InputConnectedBlock
    {
        public List<InputHierarchy> Hierarchies { get; set; } = new List<InputHierarchy>();

        /// <summary>
        /// Every block this flowsheet's FLOWSHEET paragraphs connect, hierarchies included.
        /// </summary>
        internal List<InputConnectedBlock> ConnectedBlocks { get; } = new List<InputConnectedBlock>();

        /// <summary>
        /// Names of the blocks that have a model paragraph ("BLOCK name MODEL") in this section.
        /// </summary>
        internal HashSet<string> ModelBlockNames { get; } = new HashSet<string>();

        public List<InputConnectedBlock> GetAllFlowsheetBlocks()
        {
            return ConnectedBlocks.Where(b => Hierarchies.All(h => h.Name != b.Name)).ToList();
        }

        public List<InputConnectedBlock> GetAllUnitOps()
        {
            return GetAllFlowsheetBlocks().Where(b => ModelBlockNames.Contains(b.Name)).ToList();
        }
    }
}
