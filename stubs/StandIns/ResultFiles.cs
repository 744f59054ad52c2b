// Stand-in for the Aspen Plus results files: <name>.ads lists one result a line as
// "<record> <path>", <name>.sum gives "STATUS <code>" and then "<record> <value>" lines.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BelneLia.StandIns
{
    public static class ResultFiles
    {
        /// <summary>
        /// Writes either file when its path is given, each to a temporary name first and then
        /// renamed, so that a reader never sees half a file.
        /// </summary>
        public static void Write(PlainModel model, string summaryPath, string adsPath)
        {
            var ads = new List<string>();
            var summary = new List<string> { "STATUS " + model.Status };
            var record = 0;
            foreach (var stream in model.Streams)
            {
                foreach (var keyword in PlainModel.Keywords)
                {
                    record++;
                    ads.Add($"{record} \\Data\\Streams\\{stream}\\Output\\{keyword}");
                    if (model.Results.TryGetValue(stream, out var values))
                    {
                        summary.Add($"{record} {PlainModel.Format(values[keyword])}");
                    }
                }
            }
            WriteThenRename(summaryPath, summary);
            WriteThenRename(adsPath, ads);
        }

        public static void WriteThenRename(string path, IEnumerable<string> lines)
        {
            if (path == null)
            {
                return;
            }
            var temporaryPath = path + ".tmp";
            File.WriteAllLines(temporaryPath, lines);
            // Replace renames over the old file at once: a reader finds one file or the other.
            if (File.Exists(path))
            {
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }
    }
}
