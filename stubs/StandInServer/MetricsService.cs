// Part of the stand-in server (see Program.cs): the IO-metric API. Measures are stored per bucket
// (measurement = physical quantity, field "Data", tags = the metadata); queries are evaluated in
// the forms the power calculator writes: from(bucket) |> range(start, stop) |> filter on
// _measurement, _field or a tag |> aggregateWindow(every: N[smhd], fn: mean|max|last) |> max()
// |> last(). The answer has one entry per series: its tags, and its values with time and value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInServer
{
    public class MetricsService
    {
        public class Measure
        {
            public string Bucket;
            public string Measurement;
            public Dictionary<string, string> Tags;
            public DateTime Time;
            public double Value;
        }

        private static readonly Regex From = new Regex(@"^from\(bucket:\s*""(.*)""\)$");
        private static readonly Regex Range = new Regex(@"^range\(start:\s*([^,\s]+),\s*stop:\s*([^)\s]+)\)$");
        private static readonly Regex Where = new Regex(@"^filter\(fn:\s*\(r\)\s*=>\s*r\.(\w+)\s*==\s*""((?:[^""\\]|\\.)*)""\)$");
        private static readonly Regex Window = new Regex(@"^aggregateWindow\(every:\s*(\d+)([smhd]),\s*fn:\s*(mean|max|last)\)$");

        private readonly List<Measure> measures = new List<Measure>();

        /// <summary>
        /// A copy of the stored measures.
        /// </summary>
        public List<Measure> Measures
        {
            get { lock (measures) return measures.ToList(); }
        }

        public void Add(string bucket, JsonArray measures)
        {
            lock (this.measures)
                foreach (var measure in measures)
                    this.measures.Add(new Measure
                    {
                        Bucket = bucket,
                        Measurement = measure["PhysicalQuantity"].ToString(),
                        Tags = measure["MetaData"]?.AsObject().Where(x => x.Value != null).ToDictionary(x => x.Key, x => x.Value.ToString()) ?? new Dictionary<string, string>(),
                        Time = DateTimeOffset.Parse(measure["Time"].ToString(), CultureInfo.InvariantCulture).UtcDateTime,
                        Value = measure["Value"].GetValue<double>()
                    });
        }

        /// <summary>
        /// The query's answer, or null when it has a form this server does not know.
        /// </summary>
        public JsonArray Query(string query)
        {
            var stages = query.Split("|>").Select(x => x.Trim()).ToList();
            var from = From.Match(stages[0]);
            if (!from.Success)
                return null;

            var bucket = Unescape(from.Groups[1].Value);
            List<Measure> selected;
            lock (measures)
                selected = measures.Where(x => x.Bucket == bucket).ToList();
            var steps = new List<Func<List<(DateTime Time, double Value)>, List<(DateTime, double)>>>();

            foreach (var stage in stages.Skip(1))
            {
                Match match;
                if ((match = Range.Match(stage)).Success)
                {
                    // Only absolute timestamps parse here; a relative start such as -1h, which
                    // Flux's range() accepts, makes DateTimeOffset.Parse throw FormatException
                    // instead of returning null.
                    var start = Time(match.Groups[1].Value);
                    var stop = Time(match.Groups[2].Value);
                    selected = selected.Where(x => x.Time >= start && x.Time < stop).ToList();
                }
                else if ((match = Where.Match(stage)).Success)
                {
                    var key = match.Groups[1].Value;
                    var value = Unescape(match.Groups[2].Value);
                    selected = selected.Where(x => key == "_measurement" ? x.Measurement == value
                        : key == "_field" ? value == "Data"
                        : x.Tags.TryGetValue(key, out var tag) && tag == value).ToList();
                }
                else if ((match = Window.Match(stage)).Success)
                {
                    var unit = match.Groups[2].Value;
                    var every = TimeSpan.FromSeconds(int.Parse(match.Groups[1].Value) * (unit == "s" ? 1 : unit == "m" ? 60 : unit == "h" ? 3600 : 86400));
                    var fn = match.Groups[3].Value;
                    // Only windows that contain measures get an entry, whereas Flux's
                    // aggregateWindow creates empty windows by default (createEmpty: true) and
                    // gives them a null value.
                    steps.Add(values => values
                        .GroupBy(x => new DateTime(x.Time.Ticks - x.Time.Ticks % every.Ticks, DateTimeKind.Utc) + every)
                        .Select(x => (x.Key, fn == "mean" ? x.Average(y => y.Value) : fn == "max" ? x.Max(y => y.Value) : x.Last().Value))
                        .ToList());
                }
                else if (stage == "max()")
                    steps.Add(values => values.OrderByDescending(x => x.Value).Take(1).ToList());
                else if (stage == "last()")
                    steps.Add(values => values.Skip(values.Count - 1).ToList());
                else
                    return null;
            }

            var result = new JsonArray();
            foreach (var serie in selected.GroupBy(x => x.Measurement + "|" + string.Join(",", x.Tags.OrderBy(t => t.Key).Select(t => t.Key + "=" + t.Value))))
            {
                var values = serie.OrderBy(x => x.Time).Select(x => (x.Time, x.Value)).ToList();
                foreach (var step in steps)
                    values = step(values);
                if (values.Count == 0)
                    continue;
                result.Add(new JsonObject
                {
                    ["tags"] = new JsonObject(serie.First().Tags.Select(x => KeyValuePair.Create(x.Key, (JsonNode)x.Value))),
                    ["values"] = new JsonArray(values.Select(x => (JsonNode)new JsonObject { ["time"] = x.Time.ToString("yyyy-MM-ddTHH:mm:ssZ"), ["value"] = x.Value }).ToArray())
                });
            }
            return result;
        }

        private static DateTime Time(string text)
        {
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture).UtcDateTime;
        }

        private static string Unescape(string text)
        {
            return Regex.Unescape(text);
        }
    }
}
