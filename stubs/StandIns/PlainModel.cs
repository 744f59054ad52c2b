// Stand-in for the Aspen Plus and HYSYS solvers: the plain model that the engine, the CXS and the
// HYSYS stand-ins share. Every outlet of a block gets the inlets' flow split evenly, their
// flow-weighted mean temperature and their lowest pressure; a HEATER's TEMP and PRES, when given,
// replace the last two.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BelneLia.StandIns
{
    public class ModelBlock
    {
        public string Name { get; set; }
        public string Model { get; set; }
        public List<string> Inlets { get; set; } = new List<string>();
        public List<string> Outlets { get; set; } = new List<string>();

        /// <summary>
        /// Keyword values as the case gives them, e.g. TEMP for a HEATER.
        /// </summary>
        public Dictionary<string, string> Parameters { get; set; } = new Dictionary<string, string>();
    }

    public class PlainModel
    {
        public const string Temp = "TEMP", Pres = "PRES", MassFlow = "MASS-FLOW";
        public static readonly string[] Keywords = { MassFlow, Temp, Pres };

        /// <summary>
        /// Blocks in flowsheet order.
        /// </summary>
        public List<ModelBlock> Blocks { get; } = new List<ModelBlock>();

        /// <summary>
        /// Given stream values by stream and keyword, as the case gives them.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Feeds { get; } = new Dictionary<string, Dictionary<string, string>>();

        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Streams with all three values, by stream and keyword.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> Results { get; } = new Dictionary<string, Dictionary<string, double>>();

        public List<string> BlocksInError { get; } = new List<string>();
        public List<string> BlocksUnsolvable { get; } = new List<string>();

        /// <summary>
        /// Every stream the blocks connect, in flowsheet order.
        /// </summary>
        public List<string> Streams => Blocks.SelectMany(b => b.Inlets.Concat(b.Outlets)).Distinct().ToList();

        /// <summary>
        /// 0 all streams solved, 1 input errors, 2 some streams not solved.
        /// </summary>
        public int Status => Errors.Count > 0 ? 1 : Streams.All(Results.ContainsKey) ? 0 : 2;

        public static string Format(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        public PlainModel Solve()
        {
            foreach (var feed in Feeds)
            {
                var values = Keywords.Where(feed.Value.ContainsKey).ToDictionary(k => k, k => Number(feed.Key, k, feed.Value[k]));
                if (values.Count == Keywords.Length && values.Values.All(v => v.HasValue))
                {
                    Results[feed.Key] = values.ToDictionary(v => v.Key, v => v.Value.Value);
                }
            }

            foreach (var block in Blocks)
            {
                var temp = block.Parameters.ContainsKey(Temp) ? Number(block.Name, Temp, block.Parameters[Temp]) : null;
                var pres = block.Parameters.ContainsKey(Pres) ? Number(block.Name, Pres, block.Parameters[Pres]) : null;
                if (block.Inlets.Count == 0 || !block.Inlets.All(Results.ContainsKey))
                {
                    var unreadable = block.Inlets.Any(i => Feeds.ContainsKey(i) && Feeds[i].Values.Any(v => !IsNumber(v)));
                    (unreadable ? BlocksInError : BlocksUnsolvable).Add(block.Name);
                    continue;
                }

                var inlets = block.Inlets.Select(i => Results[i]).ToList();
                var flow = inlets.Sum(i => i[MassFlow]);
                foreach (var outlet in block.Outlets)
                {
                    Results[outlet] = new Dictionary<string, double>
                    {
                        [MassFlow] = flow / block.Outlets.Count,
                        [Temp] = temp ?? (flow == 0 ? inlets.Average(i => i[Temp]) : inlets.Sum(i => i[MassFlow] * i[Temp]) / flow),
                        [Pres] = pres ?? inlets.Min(i => i[Pres]),
                    };
                }
            }
            return this;
        }

        private double? Number(string owner, string keyword, string text)
        {
            if (IsNumber(text))
            {
                return double.Parse(text, CultureInfo.InvariantCulture);
            }
            Errors.Add($"{owner} {keyword}: \"{text}\" is not a number");
            return null;
        }

        private static bool IsNumber(string text)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }
    }
}
