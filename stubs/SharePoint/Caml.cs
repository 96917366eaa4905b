// Stand-in for SharePoint: evaluates the CAML of queries and views on a list's items: Where with
// And, Or, Eq, Neq, IsNull and IsNotNull, FieldRef by Name or ID, and OrderBy. Eq on an empty
// value never matches, Neq on it always does; with LookupId='TRUE' a lookup matches by its IDs,
// and a multi lookup is equal when it contains the ID.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class Caml
    {
        internal static List<SPListItem> Select(SPList list, IEnumerable<SPListItem> items, string query)
        {
            XElement root = XElement.Parse("<Query>" + (query ?? string.Empty) + "</Query>");
            XElement where = root.Element("Where");
            if (where != null && where.Elements().Any())
            {
                XElement condition = where.Elements().First();
                items = items.Where(item => Matches(list, condition, item)).ToList();
            }
            XElement orderBy = root.Element("OrderBy");
            if (orderBy != null)
            {
                foreach (XElement fieldRef in orderBy.Elements("FieldRef").Reverse())
                {
                    Func<SPListItem, object> key = item => SortKey(list, fieldRef, item);
                    items = (string)fieldRef.Attribute("Ascending") == "FALSE" ? items.OrderByDescending(key, Comparer<object>.Default) : items.OrderBy(key, Comparer<object>.Default);
                }
            }
            return items.ToList();
        }

        private static bool Matches(SPList list, XElement condition, SPListItem item)
        {
            switch (condition.Name.LocalName)
            {
                case "And":
                    return condition.Elements().All(c => Matches(list, c, item));
                case "Or":
                    return condition.Elements().Any(c => Matches(list, c, item));
                case "IsNull":
                    return string.IsNullOrEmpty(Stored(list, condition.Element("FieldRef"), item));
                case "IsNotNull":
                    return !string.IsNullOrEmpty(Stored(list, condition.Element("FieldRef"), item));
                case "Eq":
                    return IsEqual(list, condition, item);
                case "Neq":
                    return !IsEqual(list, condition, item);
                default:
                    // Only And, Or, IsNull, IsNotNull, Eq and Neq are evaluated here; other CAML
                    // operators that SharePoint supports, such as Lt, Gt, Contains or BeginsWith,
                    // throw NotSupportedException.
                    throw new NotSupportedException("CAML element " + condition.Name.LocalName);
            }
        }

        private static bool IsEqual(SPList list, XElement condition, SPListItem item)
        {
            XElement fieldRef = condition.Element("FieldRef");
            string stored = Stored(list, fieldRef, item);
            string value = condition.Element("Value").Value;
            if (string.IsNullOrEmpty(stored))
            {
                return false;
            }
            SPField field = Field(list, fieldRef);
            string type = field == null ? "Counter" : field.Type;
            if (type == "Lookup" || type == "User")
            {
                SPFieldLookupValueCollection values = new SPFieldLookupValueCollection(stored);
                if ((string)fieldRef.Attribute("LookupId") == "TRUE")
                {
                    return values.Any(v => v.LookupId.ToString(CultureInfo.InvariantCulture) == value.Trim());
                }
                return values.Any(v => string.Equals(v.LookupValue, value, StringComparison.OrdinalIgnoreCase));
            }
            if (type == "Boolean")
            {
                return SPField.ToBoolean(stored) == SPField.ToBoolean(value.Trim());
            }
            if (type == "DateTime")
            {
                return (DateTime)field.FromStored(stored) == DateTime.Parse(value, CultureInfo.InvariantCulture);
            }
            if (type == "Counter")
            {
                return int.Parse(stored, CultureInfo.InvariantCulture) == int.Parse(value, CultureInfo.InvariantCulture);
            }
            return string.Equals(stored, value, StringComparison.OrdinalIgnoreCase);
        }

        /// The field a FieldRef names; null for the item's ID, which is no field of the list.
        private static SPField Field(SPList list, XElement fieldRef)
        {
            string name = (string)fieldRef.Attribute("Name");
            if (name == "ID")
            {
                return null;
            }
            return name != null ? list.Fields.GetFieldByInternalName(name) : list.Fields[new Guid((string)fieldRef.Attribute("ID"))];
        }

        private static string Stored(SPList list, XElement fieldRef, SPListItem item)
        {
            string name = (string)fieldRef.Attribute("Name");
            if (name == "ID" || name == "Created")
            {
                return (string)item.Element.Attribute(name);
            }
            return item.Stored(Field(list, fieldRef));
        }

        private static object SortKey(SPList list, XElement fieldRef, SPListItem item)
        {
            string name = (string)fieldRef.Attribute("Name");
            if (name == "ID")
            {
                return item.ID;
            }
            if (name == "Created")
            {
                return item["Created"];
            }
            SPField field = Field(list, fieldRef);
            string stored = item.Stored(field);
            // A lookup sorts by its stored "id;#text" text here, so by the ID's digits first,
            // while SharePoint orders a lookup column by its shown value.
            return stored == null || field.Type == "Lookup" ? (object)stored : field.FromStored(stored);
        }
    }
}
