// Stand-in for the Aspen Plus summary file reader: parses a .sum file of the engine stand-in.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.AspenPlus.SummaryFile
{
    public class SummaryFileDoc
    {
        /// <summary>
        /// The run's status code: 0 all streams solved, 1 input errors, 2 some not solved.
        /// </summary>
        public int Status { get; private set; }

        /// <summary>
        /// Result values by the record numbers the .ads file gives their paths.
        /// </summary>
        public Dictionary<int, string> Values { get; } = new Dictionary<int, string>();

        public static SummaryFileDoc ParseFile(string path)
        {
            var doc = new SummaryFileDoc();
            foreach (var words in File.ReadLines(path).Select(l => l.Split(' ')).Where(w => w.Length == 2))
            {
                if (words[0] == "STATUS")
                {
                    doc.Status = int.Parse(words[1]);
                }
                else
                {
                    doc.Values[int.Parse(words[0])] = words[1];
                }
            }
            return doc;
        }
    }
}
