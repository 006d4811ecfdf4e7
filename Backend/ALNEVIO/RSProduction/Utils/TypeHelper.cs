using System;
using System.Dynamic;
using System.Linq;

namespace ALNEVIO.RSProduction.Utils
{
    public static class TypeHelper
    {
        /// <summary>
        /// True when the item has a property, or a dynamic field, of that name.
        /// </summary>
        public static bool PropertyExist(object item, string name)
        {
            return item.GetType().GetProperty(name) != null
                || (item is DynamicObject dynamicItem && dynamicItem.GetDynamicMemberNames().Contains(name));
        }

        /// <summary>
        /// Keeps letters, digits and underscores, so the text can be part of a language key.
        /// </summary>
        public static string RemoveIllegalChars(string text)
        {
            return new string(text.Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());
        }
    }

    public static class RSDateTime
    {
        public static DateTime Now
        {
            get { return DateTime.Now; }
        }
    }
}
