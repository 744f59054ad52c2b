/*
 * Locates each variable's value in an Aspen Plus input and then writes new values there.
 * IdentifyVariablesThroughContrast has to run first: it compares two exports word by word and
 * records, for each variable, the paragraph, line and word where its value sits. It also keeps the
 * first export and a separately read input for editing. The three ChangeValues writers then copy
 * one of those inputs, overwrite the located words and join the paragraphs back into text.
 * Variables that were never located are skipped, which CanChangeValues lets a caller check
 * beforehand; it returns true for no values at all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelneLia.SimulationService.Entities;

namespace BelneLia.SimulationService.Extraction.Input
{
    /// <summary>
    /// Writes variable values into a case's input. Where each value sits is found by comparing two
    /// input exports that differ only in the variables' values.
    /// </summary>
    public class InputEditor
    {
        /// <summary>
        /// Used both when locating and when rewriting, so a recorded word index means the same word
        /// in both.
        /// </summary>
        private static readonly char[] Blanks = { ' ', '\t' };

        /// <summary>
        /// The first contrast export: the base input but for the variables' values.
        /// </summary>
        private List<InputParagraph> FullInput { get; set; } = new List<InputParagraph>();
        /// <summary>
        /// Read from editInputFilePath. The locations found in the contrast exports are applied to
        /// it unchanged, so it needs the same paragraph names, line order and word order at those
        /// places.
        /// </summary>
        private List<InputParagraph> EditInput { get; set; } = new List<InputParagraph>();
        private Dictionary<string, ValueLocation> Locations { get; } = new Dictionary<string, ValueLocation>();

        public bool CanChangeValues(IEnumerable<VariableValue> values)
        {
            return values.All(v => Locations.ContainsKey(v.VariableDefinition.Identifier));
        }

        /// <summary>
        /// The values must hold what the first contrast export holds; a value that differs between
        /// the two exports and equals a variable's value is that variable's place.
        /// </summary>
        public void IdentifyVariablesThroughContrast(IEnumerable<VariableValue> values, string contrast1FilePath, string contrast2FilePath, string editInputFilePath)
        {
            var contrast1 = new InputFile(contrast1FilePath).Paragraphs;
            var contrast2 = new InputFile(contrast2FilePath).Paragraphs;
            // Paragraphs, lines and words are paired by position only, so the exports must list
            // them in the same order; whatever the longer of a pair holds beyond the shorter is
            // ignored.
            for (var p = 0; p < Math.Min(contrast1.Count, contrast2.Count); p++)
            {
                var lines1 = contrast1[p].Content.Split('\n');
                var lines2 = contrast2[p].Content.Split('\n');
                for (var l = 0; l < Math.Min(lines1.Length, lines2.Length); l++)
                {
                    var words1 = lines1[l].Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
                    var words2 = lines2[l].Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
                    for (var w = 0; w < Math.Min(words1.Length, words2.Length); w++)
                    {
                        // Only words that differ are candidates, and each is matched to the first
                        // variable whose Value equals its text exactly. "TEMP=25" against
                        // "TEMP=26" with a variable valued "25" marks that variable's place, while
                        // a value of "25.0" would not match.
                        var variable = words1[w] == words2[w] ? null : values.FirstOrDefault(v => v.Value == ValueOf(words1[w]));
                        if (variable != null)
                        {
                            // If several differing words hold the same value, the last one found
                            // replaces the earlier ones.
                            Locations[variable.VariableDefinition.Identifier] = new ValueLocation(contrast1[p].CompleteName, l, w);
                        }
                    }
                }
            }
            // The full and partial inputs are built from the first export, so they carry its text
            // everywhere outside the replaced words.
            FullInput = contrast1;
            EditInput = new InputFile(editInputFilePath).Paragraphs;
        }

        public string ChangeValuesFullInput(IEnumerable<VariableValue> values)
        {
            return Write(ChangeValues(FullInput, values));
        }

        /// <summary>
        /// Only the paragraphs that hold the variables, to be put between ##1 and ##2 of an EDIT
        /// INPUT command.
        /// </summary>
        public string ChangeValuesPartialInput(IEnumerable<VariableValue> values)
        {
            var paragraphNames = new HashSet<string>(values.Where(v => Locations.ContainsKey(v.VariableDefinition.Identifier))
                                                           .Select(v => Locations[v.VariableDefinition.Identifier].ParagraphName));
            return Write(ChangeValues(FullInput, values).Where(p => paragraphNames.Contains(p.CompleteName)));
        }

        public string ChangeValuesEditInput(IEnumerable<VariableValue> values)
        {
            return Write(ChangeValues(EditInput, values));
        }

        private List<InputParagraph> ChangeValues(List<InputParagraph> input, IEnumerable<VariableValue> values)
        {
            // The paragraphs are copied first, so the stored inputs never change and every call
            // starts from the same text.
            var changed = input.Select(p => new InputParagraph { CompleteName = p.CompleteName, Content = p.Content }).ToList();
            foreach (var value in values.Where(v => Locations.ContainsKey(v.VariableDefinition.Identifier)))
            {
                var location = Locations[value.VariableDefinition.Identifier];
                var paragraph = changed.FirstOrDefault(p => p.CompleteName == location.ParagraphName);
                if (paragraph == null)
                {
                    continue;
                }
                var lines = paragraph.Content.Split('\n');
                // If the input has fewer lines or words than the recorded place, this indexing
                // throws IndexOutOfRangeException.
                var line = lines[location.Line];
                var words = line.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
                var word = words[location.Word];
                // Keeps everything up to the first '=': "TEMP=25" with value 30 becomes "TEMP=30",
                // and a bare "25" becomes "30".
                words[location.Word] = word.Substring(0, word.Length - ValueOf(word).Length) + value.Value;
                // Leading indentation is kept, but the words are rejoined with single spaces, so
                // tabs or runs of blanks between words collapse.
                lines[location.Line] = line.Substring(0, line.Length - line.TrimStart().Length) + string.Join(" ", words);
                paragraph.Content = string.Join("\n", lines);
            }
            return changed;
        }

        /// <summary>
        /// "TEMP=25" holds "25"; a word without '=' is a value as it stands.
        /// </summary>
        private static string ValueOf(string word)
        {
            // With no '=', IndexOf gives -1 and the substring starts at 0; "A=B=3" yields "B=3".
            return word.Substring(word.IndexOf('=') + 1);
        }

        private static string Write(IEnumerable<InputParagraph> paragraphs)
        {
            return string.Join("\n", paragraphs.Select(p => p.ToString()));
        }

        private class ValueLocation
        {
            public string ParagraphName { get; }
            public int Line { get; }
            public int Word { get; }

            public ValueLocation(string paragraphName, int line, int word)
            {
                ParagraphName = paragraphName;
                Line = line;
                Word = word;
            }
        }
    }
}
