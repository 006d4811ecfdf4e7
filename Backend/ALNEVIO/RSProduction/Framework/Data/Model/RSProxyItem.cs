using System;
using System.Collections.Generic;
using System.Dynamic;

namespace ALNEVIO.RSProduction.Framework.Data.Model
{
    /// <summary>
    /// A data-model item: ID, entity type and caption, and any further fields by name. Reading a
    /// field the item does not have fails, as for a field its entity type lacks.
    /// </summary>
    public class RSProxyItem : DynamicObject, IRSProxyItem
    {
        internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>();

        public Guid ID { get; set; }
        public Guid EntityTypeID { get; set; }
        public string Caption { get; set; }
        internal bool IsNew { get; set; }

        public override IEnumerable<string> GetDynamicMemberNames() => Fields.Keys;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            lock (Fields)
                return Fields.TryGetValue(binder.Name, out result);
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            lock (Fields)
                Fields[binder.Name] = value;
            return true;
        }

        public override string ToString() => Caption ?? ID.ToString();
    }
}
