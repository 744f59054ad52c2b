// Stand-in for the Aspen Plus engine's reading of its input language: paragraphs, the top-level
// FLOWSHEET, STREAM and BLOCK paragraphs, and the variable paths \Data\Streams\<stream>\Input\<KEY>
// and \Data\Blocks\<block>\Input\<KEY>. The engine and the CXS stand-ins share it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.StandIns
{
    public class AspenParagraph
    {
        public string Name { get; set; }
        public List<string> Lines { get; set; } = new List<string>();

        internal string[] Words => Name.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public class AspenInput
    {
        private static readonly char[] Blanks = { ' ', '\t' };

        public List<AspenParagraph> Paragraphs { get; } = new List<AspenParagraph>();

        public string Text => string.Join("\n", Paragraphs.Select(p => string.Join("\n", new[] { p.Name }.Concat(p.Lines)))) + "\n";

        public static AspenInput Read(string path)
        {
            return Parse(File.ReadAllLines(path));
        }

        public static AspenInput Parse(IEnumerable<string> lines)
        {
            var input = new AspenInput();
            // A line starting with ';' opens or joins a paragraph here like any other line,
            // whereas Aspen Plus reads ';' as the start of a comment.
            foreach (var line in lines.Where(l => l.Trim().Length > 0))
            {
                if (!char.IsWhiteSpace(line[0]))
                {
                    input.Paragraphs.Add(new AspenParagraph { Name = line.TrimEnd() });
                }
                else
                {
                    input.Paragraphs.LastOrDefault()?.Lines.Add(line.TrimEnd());
                }
            }
            return input;
        }

        /// <summary>
        /// Puts the paragraph in place of the one with the same name; false when there is none.
        /// </summary>
        public bool Replace(AspenParagraph paragraph)
        {
            var index = Paragraphs.FindIndex(p => p.Name == paragraph.Name);
            if (index < 0)
            {
                return false;
            }
            Paragraphs[index] = paragraph;
            return true;
        }

        /// <summary>
        /// Sets an input by path, e.g. \Data\Streams\FEED1\Input\TEMP, in the paragraph of that
        /// top-level stream or block.
        /// </summary>
        public void SetValue(string variablePath, string value)
        {
            var parts = variablePath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // Exactly five parts are accepted, so a stream condition path that ends in its
            // substream, such as \Data\Streams\FEED\Input\TEMP\MIXED as Aspen Plus uses, throws
            // ArgumentException here.
            if (parts.Length != 5 || parts[0] != "Data" || parts[3] != "Input")
            {
                throw new ArgumentException("Not an input path: " + variablePath);
            }
            var kind = parts[1] == "Streams" ? "STREAM" : parts[1] == "Blocks" ? "BLOCK" : null;
            var paragraph = TopLevel().FirstOrDefault(p => p.Words.Length > 1 && p.Words[0] == kind && p.Words[1] == parts[2]);
            if (paragraph == null)
            {
                throw new ArgumentException("The case has no input at " + variablePath);
            }

            var keyword = parts[4] + "=";
            for (var l = 0; l < paragraph.Lines.Count; l++)
            {
                var words = paragraph.Lines[l].Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
                var w = Array.FindIndex(words, word => word.StartsWith(keyword));
                if (w >= 0)
                {
                    words[w] = keyword + value;
                    paragraph.Lines[l] = "    " + string.Join(" ", words);
                    return;
                }
            }
            if (paragraph.Lines.Count == 0)
            {
                paragraph.Lines.Add("   ");
            }
            paragraph.Lines[0] += " " + keyword + value;
        }

        /// <summary>
        /// The models of every BLOCK paragraph, nested ones too.
        /// </summary>
        public IEnumerable<string> Models => Paragraphs.Where(p => p.Words[0] == "BLOCK" && p.Words.Length > 2).Select(p => p.Words[2]).Distinct();

        /// <summary>
        /// The plain model of the top-level flowsheet: its blocks in order, the values its STREAM
        /// paragraphs give and the TEMP and PRES of its HEATER blocks.
        /// </summary>
        public PlainModel BuildModel()
        {
            var model = new PlainModel();
            var topLevel = TopLevel().ToList();
            foreach (var line in topLevel.Where(p => p.Words[0] == "FLOWSHEET").SelectMany(p => p.Lines))
            {
                var words = line.Split(Blanks, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length < 2 || words[0] != "BLOCK")
                {
                    continue;
                }
                var block = new ModelBlock { Name = words[1] };
                List<string> streams = null;
                foreach (var word in words.Skip(2))
                {
                    streams = word.StartsWith("IN=") ? block.Inlets : word.StartsWith("OUT=") ? block.Outlets : streams;
                    var name = word.Substring(word.IndexOf('=') + 1);
                    if (streams != null && name.Length > 0)
                    {
                        streams.Add(name);
                    }
                }
                var modelParagraph = topLevel.FirstOrDefault(p => p.Words[0] == "BLOCK" && p.Words.Length > 2 && p.Words[1] == block.Name);
                block.Model = modelParagraph?.Words[2];
                // Only HEATER blocks get parameters here and blocks of any other model get none,
                // whereas Aspen Plus reads each block's input for its own model.
                if (block.Model == "HEATER")
                {
                    block.Parameters = KeywordValues(modelParagraph, PlainModel.Temp, PlainModel.Pres);
                }
                model.Blocks.Add(block);
            }

            foreach (var stream in topLevel.Where(p => p.Words[0] == "STREAM" && p.Words.Length > 1))
            {
                model.Feeds[stream.Words[1]] = KeywordValues(stream, PlainModel.Keywords);
            }
            return model.Solve();
        }

        private static Dictionary<string, string> KeywordValues(AspenParagraph paragraph, params string[] keywords)
        {
            var values = new Dictionary<string, string>();
            foreach (var word in paragraph.Lines.SelectMany(l => l.Split(Blanks, StringSplitOptions.RemoveEmptyEntries)))
            {
                var keyword = keywords.FirstOrDefault(k => word.StartsWith(k + "="));
                if (keyword != null)
                {
                    values[keyword] = word.Substring(keyword.Length + 1);
                }
            }
            return values;
        }

        /// <summary>
        /// The paragraphs outside HIERARCHY ... ENDHIERARCHY sections.
        /// </summary>
        private IEnumerable<AspenParagraph> TopLevel()
        {
            var depth = 0;
            foreach (var paragraph in Paragraphs)
            {
                var first = paragraph.Words[0];
                depth += first == "HIERARCHY" ? 1 : first == "ENDHIERARCHY" ? -1 : 0;
                if (depth == 0 && first != "ENDHIERARCHY")
                {
                    yield return paragraph;
                }
            }
        }
    }
}
