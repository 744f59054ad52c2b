/*
 * Parses an Aspen Plus input file into paragraphs on construction, but builds the flowsheet tree
 * only when MainFlowsheet is first read. ReadFlowsheet walks the paragraphs with a stack of open
 * HIERARCHY sections and adds FLOWSHEET connections and BLOCK names to the section on top.
 * ConnectHierarchies then gives each nested flowsheet the streams of the same-named block in its
 * parent's FLOWSHEET. Unbalanced HIERARCHY sections and FLOWSHEET lines without streams throw
 * InputFileException. InputParagraph.ToString writes a paragraph back in the layout ReadParagraphs
 * reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AspenPlusExtraction.InputParsing.InputData;

namespace BelneLia.SimulationService.Extraction.Input
{
    /// <summary>
    /// An Aspen Plus input file: a line starting in column 1 opens a paragraph, the indented lines
    /// below it are its content.
    /// </summary>
    public class InputFile
    {
        private static readonly char[] Blanks = { ' ', '\t' };

        /// <summary>
        /// Stays null until MainFlowsheet is first read. When ReadFlowsheet throws, nothing is
        /// stored, so every later read parses again and throws again.
        /// </summary>
        private InputHierarchy _MainFlowsheet;

        public List<InputParagraph> Paragraphs { get; private set; }

        /// <summary>
        /// The top-level flowsheet, read on first use; throws InputFileException when the
        /// flowsheet cannot be read.
        /// </summary>
        public InputHierarchy MainFlowsheet => _MainFlowsheet ?? (_MainFlowsheet = ReadFlowsheet());

        public InputFile(string path)
        {
            Paragraphs = ReadParagraphs(File.ReadAllLines(path));
        }

        internal static List<InputParagraph> ReadParagraphs(IEnumerable<string> lines)
        {
            var paragraphs = new List<InputParagraph>();
            // Blank lines are dropped, so they neither end nor split a paragraph.
            foreach (var line in lines.Where(l => l.Trim().Length > 0))
            {
                if (!char.IsWhiteSpace(line[0]))
                {
                    paragraphs.Add(new InputParagraph { CompleteName = line.TrimEnd(), Content = string.Empty });
                }
                else if (paragraphs.Count > 0)
                {
                    // Indented lines that come before the first unindented line have no paragraph
                    // to join and are dropped.
                    var paragraph = paragraphs.Last();
                    // Only trailing blanks are trimmed, so indentation stays in Content: "BLOCK B1
                    // HEATER" followed by "    PARAM TEMP=25" gives Content "    PARAM TEMP=25".
                    paragraph.Content = paragraph.Content.Length == 0 ? line.TrimEnd() : paragraph.Content + "\n" + line.TrimEnd();
                }
            }
            return paragraphs;
        }

        /// <summary>
        /// Reads the FLOWSHEET and BLOCK paragraphs of every section; a HIERARCHY section becomes a
        /// nested flowsheet that takes the streams its parent's FLOWSHEET line gives its name.
        /// </summary>
        private InputHierarchy ReadFlowsheet()
        {
            // The bottom entry is the main flowsheet; each HIERARCHY pushes a section and each
            // ENDHIERARCHY pops one.
            var sections = new Stack<InputHierarchy>();
            sections.Push(new InputHierarchy());
            foreach (var paragraph in Paragraphs)
            {
                var words = paragraph.CompleteName.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
                var section = sections.Peek();
                // Keywords are compared in upper case, so "hierarchy" counts too; paragraphs of
                // any other kind are ignored.
                switch (words[0].ToUpperInvariant())
                {
                    case "HIERARCHY":
                        var hierarchy = new InputHierarchy { Name = words.ElementAtOrDefault(1) };
                        section.Hierarchies.Add(hierarchy);
                        sections.Push(hierarchy);
                        break;
                    case "ENDHIERARCHY":
                        if (sections.Count == 1)
                        {
                            throw new InputFileException($"{paragraph.CompleteName} closes no HIERARCHY.");
                        }
                        sections.Pop();
                        break;
                    case "FLOWSHEET":
                        // Only trimmed lines that begin with "BLOCK " count, and several FLOWSHEET
                        // paragraphs in one section all add to the same list.
                        section.ConnectedBlocks.AddRange(paragraph.Content.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("BLOCK ")).Select(ReadConnectedBlock));
                        break;
                    case "BLOCK":
                        section.ModelBlockNames.Add(words.ElementAtOrDefault(1));
                        break;
                }
            }

            if (sections.Count > 1)
            {
                throw new InputFileException($"HIERARCHY {sections.Peek().Name} has no ENDHIERARCHY.");
            }
            var main = sections.Pop();
            ConnectHierarchies(main);
            return main;
        }

        private static void ConnectHierarchies(InputHierarchy flowsheet)
        {
            foreach (var hierarchy in flowsheet.Hierarchies)
            {
                // Matched by name against the parent's FLOWSHEET; a hierarchy that is not listed
                // there keeps the streams it had.
                var block = flowsheet.ConnectedBlocks.FirstOrDefault(b => b.Name == hierarchy.Name);
                if (block != null)
                {
                    hierarchy.InputStreams = block.InputStreams;
                    hierarchy.OutputStreams = block.OutputStreams;
                }
                ConnectHierarchies(hierarchy);
            }
        }

        /// <summary>
        /// Reads "BLOCK name IN=s1 s2 OUT=s3".
        /// </summary>
        private static InputConnectedBlock ReadConnectedBlock(string line)
        {
            var words = line.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
            // A line such as "BLOCK B1" with no IN= or OUT= word throws.
            if (words.Length < 2 || !words.Any(w => w.StartsWith("IN=") || w.StartsWith("OUT=")))
            {
                throw new InputFileException($"The FLOWSHEET line \"{line}\" has no IN= or OUT= streams.");
            }

            var block = new InputConnectedBlock { Name = words[1] };
            // Stays null until the first IN= or OUT=, so any words before it are skipped, and
            // later bare words join the list last opened. "BLOCK B1 IN=S1 S2 OUT=S3" gives inputs
            // S1 and S2 and output S3; a bare "IN=" only switches lists.
            List<InputStream> streams = null;
            foreach (var word in words.Skip(2))
            {
                var name = word;
                if (word.StartsWith("IN="))
                {
                    streams = block.InputStreams;
                    name = word.Substring(3);
                }
                else if (word.StartsWith("OUT="))
                {
                    streams = block.OutputStreams;
                    name = word.Substring(4);
                }
                if (streams != null && name.Length > 0)
                {
                    streams.Add(new InputStream { Name = name });
                }
            }
            return block;
        }
    }

    public class InputParagraph
    {
        /// <summary>
        /// The paragraph's first line, e.g. "BLOCK HEAT HEATER".
        /// </summary>
        public string CompleteName { get; set; }

        /// <summary>
        /// The indented lines below the first, joined by line feeds.
        /// </summary>
        public string Content { get; set; }

        public override string ToString()
        {
            // A paragraph with empty Content writes its first line alone, so reading the written
            // text back gives the same paragraphs.
            return Content.Length == 0 ? CompleteName : CompleteName + "\n" + Content;
        }
    }

    public class InputFileException : Exception
    {
        public InputFileException(string message) : base(message)
        {
        }
    }
}
