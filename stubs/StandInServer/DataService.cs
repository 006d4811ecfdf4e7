// Part of the stand-in server (see Program.cs): the "Data" web service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandInServer
{
    public class DataService
    {
        private const string ButlerType = "0d9c3c7e-6a51-4b8f-9f55-1f8a7e2c4b61";
        private const string JobType = "8a4e2f10-3b7d-4c9e-a1f2-6d5b9c0e7a32";
        private const string CheckInstanceWebhook = "0e7e94a8-8671-4639-a9ec-87c806e315a4";
        private const string NotExecutedJobsWebhook = "ffb78dec-028a-4e81-bb4e-eca45e1a2d88";
        private static readonly Regex Filter = new Regex(@"^lambda\s+x:\s*x\.(\w+)\s*==\s*(?:Guid\('([^']*)'\)|'([^']*)')$");

        private readonly Dictionary<string, List<JsonObject>> installations = new Dictionary<string, List<JsonObject>>();
        private readonly Dictionary<string, string> moved = new Dictionary<string, string>();

        public DataService(string dataFile)
        {
            if (dataFile == null)
                return;
            var data = JsonNode.Parse(File.ReadAllText(dataFile));
            foreach (var installation in data["Installations"]?.AsObject() ?? new JsonObject())
                installations[installation.Key] = installation.Value.AsArray().Select(x => (JsonObject)x.DeepClone()).ToList();
            foreach (var move in data["Moved"]?.AsObject() ?? new JsonObject())
                moved[move.Key] = move.Value.ToString();
        }

        /// <summary>
        /// A copy of the installation's items.
        /// </summary>
        public List<JsonObject> Items(string installation)
        {
            lock (installations)
                return Live(installation).Select(x => (JsonObject)x.DeepClone()).ToList();
        }

        private List<JsonObject> Live(string installation)
        {
            lock (installations)
            {
                if (!installations.TryGetValue(installation, out var items))
                    installations[installation] = items = new List<JsonObject>();
                return items;
            }
        }

        /// <summary>
        /// Where a request for a moved installation now goes, or null.
        /// </summary>
        public string MovedLocation(string path, string query)
        {
            var parts = path.Split('/', 3);
            return parts.Length == 3 && moved.TryGetValue(parts[1], out var target) ? "/" + target + "/" + parts[2] + query : null;
        }

        /// <summary>
        /// Creates the item (a new ID when it has none) or updates the fields it names.
        /// </summary>
        public JsonNode Save(string installation, JsonObject item)
        {
            var items = Live(installation);
            lock (installations)
            {
                item["ID"] ??= Guid.NewGuid().ToString();
                var existing = items.FirstOrDefault(x => Same(x["ID"], item["ID"]?.ToString()));
                if (existing == null)
                    items.Add(existing = item);
                else
                    foreach (var field in item.ToList())
                        existing[field.Key] = field.Value?.DeepClone();
                return existing.DeepClone();
            }
        }

        /// <summary>
        /// The items of the entity type that the filter (lambda x: x.Field == Guid('…') or '…')
        /// accepts; null for a filter of another form.
        /// </summary>
        public JsonArray GetItems(string installation, string entityType, string filter)
        {
            var match = Filter.Match(filter ?? "");
            if (!match.Success)
                return null;
            var value = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value;
            return Select(installation, x => Same(x["EntityTypeID"], entityType) && Same(x[match.Groups[1].Value], value));
        }

        /// <summary>
        /// The instance check (the butler's ID, or null when unknown) and the not-executed jobs of
        /// a butler (those given to it or to no butler).
        /// </summary>
        public (bool Found, JsonNode Result) ExecuteWebhook(string installation, JsonNode body)
        {
            var id = body["Parameters"]?.AsArray().FirstOrDefault(x => x?["Name"]?.ToString() == "id")?["Value"]?.ToString();
            switch (body["WebhookID"]?.ToString())
            {
                case CheckInstanceWebhook:
                    return (true, Select(installation, x => Same(x["EntityTypeID"], ButlerType) && Same(x["ID"], id)).FirstOrDefault()?["ID"]?.DeepClone());
                case NotExecutedJobsWebhook:
                    return (true, Select(installation, x => Same(x["EntityTypeID"], JobType) && x["Executed"]?.GetValue<bool>() != true
                        && (x["Butler"] == null || Same(x["Butler"]["ID"], id))));
                default:
                    return (false, null);
            }
        }

        private JsonArray Select(string installation, Func<JsonObject, bool> predicate)
        {
            var items = Live(installation);
            lock (installations)
                return new JsonArray(items.Where(predicate).Select(x => x.DeepClone()).ToArray());
        }

        private static bool Same(JsonNode node, string value)
        {
            return node != null && string.Equals(node.ToString(), value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
