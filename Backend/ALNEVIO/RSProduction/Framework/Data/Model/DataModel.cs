/*
 * Keeps all items of the data model in memory, loaded once from the file and written back whole on
 * every Save. Loading takes two passes: ToItem and ToValue turn each object into an RSProxyItem
 * and collect the fields that only hold an ID, and the constructor then links each of those fields
 * to a loaded item. Items from CreateNew stay in the same list, flagged as new, and are left out
 * of the file until Save clears the flag. Every read or change of the list holds a lock on it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    public interface IDataModel
    {
        /// <summary>
        /// The items of an entity type; with includeNew, also those created and not yet saved.
        /// </summary>
        IEnumerable<dynamic> GetItems(Guid entityTypeId, bool includeNew);
        /// <summary>
        /// Gives null when no item has the ID; new, unsaved items are found too.
        /// </summary>
        IRSProxyItem GetItem(Guid id);
        dynamic CreateNew(Guid entityTypeId);
        void Save(dynamic item);
    }

    /// <summary>
    /// The data model kept in one JSON file: an array of items, each with ID, EntityTypeID, Caption
    /// and its fields. A field that holds only {"ID": …} refers to the item with that ID.
    /// </summary>
    public class DataModel : IDataModel
    {
        private readonly string path;
        private readonly List<RSProxyItem> items = new List<RSProxyItem>();

        public DataModel(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;

            // References are resolved only after every item is loaded, because a field may point
            // to an item that comes later in the file.
            var references = new List<(RSProxyItem item, string field, Guid id)>();
            foreach (JObject json in JArray.Parse(File.ReadAllText(path)))
                items.Add(ToItem(json, references));
            foreach (var (item, field, id) in references)
                item.Fields[field] = (object)items.FirstOrDefault(x => x.ID == id) ?? new RSProxyItem { ID = id };
        }

        public IEnumerable<dynamic> GetItems(Guid entityTypeId, bool includeNew)
        {
            lock (items)
                return items.Where(x => x.EntityTypeID == entityTypeId && (includeNew || !x.IsNew)).ToList();
        }

        public IRSProxyItem GetItem(Guid id)
        {
            lock (items)
                return items.FirstOrDefault(x => x.ID == id);
        }

        public dynamic CreateNew(Guid entityTypeId)
        {
            var item = new RSProxyItem { ID = Guid.NewGuid(), EntityTypeID = entityTypeId, IsNew = true };
            lock (items)
                items.Add(item);
            return item;
        }

        /// <summary>
        /// Rewrites the whole file from every item that is not new, not only the given one; other
        /// new items stay unsaved.
        /// </summary>
        public void Save(dynamic item)
        {
            lock (items)
            {
                ((RSProxyItem)item).IsNew = false;
                var json = new JArray(items.Where(x => !x.IsNew).Select(x => ToJson(x, true)));
                File.WriteAllText(path, json.ToString());
            }
        }

        private static RSProxyItem ToItem(JObject json, List<(RSProxyItem, string, Guid)> references)
        {
            var item = new RSProxyItem();
            foreach (var property in json.Properties())
            {
                // Property names are compared case-sensitively, so only these exact spellings fill
                // the fixed properties.
                if (property.Name == "ID")
                    item.ID = property.Value.ToObject<Guid>();
                else if (property.Name == "EntityTypeID")
                    item.EntityTypeID = property.Value.ToObject<Guid>();
                else if (property.Name == "Caption")
                    item.Caption = (string)property.Value;
                else if (property.Value is JObject reference && reference.Count == 1 && reference["ID"] != null)
                    references.Add((item, property.Name, reference["ID"].ToObject<Guid>()));
                else
                    item.Fields[property.Name] = ToValue(property.Value, references);
            }
            return item;
        }

        private static object ToValue(JToken token, List<(RSProxyItem, string, Guid)> references)
        {
            if (token is JObject json)
                return ToItem(json, references);
            if (token is JArray array)
                return array.Select(x => ToValue(x, references)).ToList();
            // Any other token is a JValue, and its Value is the plain .NET value (string, long,
            // double, bool or null).
            return ((JValue)token).Value;
        }

        private JObject ToJson(RSProxyItem item, bool whole)
        {
            var json = new JObject { ["ID"] = item.ID };
            if (!whole)
                return json;
            // Empty type and null caption are left out, so a bare reference item writes back as
            // only {"ID": …}.
            if (item.EntityTypeID != Guid.Empty)
                json["EntityTypeID"] = item.EntityTypeID;
            if (item.Caption != null)
                json["Caption"] = item.Caption;
            lock (item.Fields)
                foreach (var field in item.Fields)
                    json[field.Key] = ToJson(field.Value);
            return json;
        }

        private JToken ToJson(object value)
        {
            if (value is RSProxyItem item)
                return ToJson(item, !items.Contains(item));
            if (value is IEnumerable<object> list && !(value is string))
                return new JArray(list.Select(ToJson));
            return value == null ? JValue.CreateNull() : JToken.FromObject(value);
        }
    }
}
