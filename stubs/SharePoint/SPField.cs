// Stand-in for SharePoint: the fields of a list and lookup values. A field's type decides how
// an item stores and shows its values: Text, Note, Choice, Boolean, DateTime, User and Lookup.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPField
    {
        internal readonly XElement Element;

        internal SPField(XElement element)
        {
            Element = element;
        }

        internal static SPField Create(XElement element)
        {
            switch ((string)element.Attribute("Type"))
            {
                case "Lookup":
                    return new SPFieldLookup(element);
                case "Choice":
                    return new SPFieldChoice(element);
                // User, DateTime, Boolean and other types come back as a plain SPField here, where
                // SharePoint gives typed subclasses such as SPFieldUser, SPFieldDateTime and
                // SPFieldBoolean.
                default:
                    return new SPField(element);
            }
        }

        internal string Type
        {
            get { return (string)Element.Attribute("Type") ?? "Text"; }
        }

        public Guid Id
        {
            get { return (Guid)Element.Attribute("ID"); }
        }

        public string InternalName
        {
            get { return (string)Element.Attribute("Name"); }
        }

        public string Title
        {
            get { return (string)Element.Attribute("Title") ?? InternalName; }
            set { Element.SetAttributeValue("Title", value); }
        }

        public bool Required
        {
            get { return (bool?)Element.Attribute("Required") ?? false; }
            set { Element.SetAttributeValue("Required", value); }
        }

        public string DefaultValue
        {
            // Read-only in this stub; SharePoint's DefaultValue can also be set.
            get { return (string)Element.Attribute("Default"); }
        }

        /// The default converted to the field's type; null when the field has none.
        public object DefaultValueTyped
        {
            get { return DefaultValue == null ? null : FromStored(DefaultValue); }
        }

        /// Turns a stored text into the value an item gives for this field.
        internal object FromStored(string stored)
        {
            switch (Type)
            {
                case "Boolean":
                    return ToBoolean(stored);
                case "DateTime":
                    return DateTime.Parse(stored, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case "Lookup":
                    if (((SPFieldLookup)this).AllowMultipleValues)
                    {
                        return new SPFieldLookupValueCollection(stored);
                    }
                    return stored;
                default:
                    return stored;
            }
        }

        internal static bool ToBoolean(string text)
        {
            return text == "1" || string.Equals(text, "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        public void Update()
        {
            ContentDatabase.Save();
        }

        public override bool Equals(object obj)
        {
            SPField other = obj as SPField;
            return other != null && other.Id == Id;
        }

        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }

    public class SPFieldChoice : SPField
    {
        internal SPFieldChoice(XElement element) : base(element) { }

        public StringCollection Choices
        {
            get
            {
                StringCollection choices = new StringCollection();
                foreach (XElement choice in Element.Elements("CHOICE"))
                {
                    choices.Add(choice.Value);
                }
                return choices;
            }
        }
    }

    public class SPFieldLookup : SPField
    {
        internal SPFieldLookup(XElement element) : base(element) { }

        /// The ID of the list looked up, in braces.
        public string LookupList
        {
            get { return "{" + (string)Element.Attribute("List") + "}"; }
        }

        public string LookupField
        {
            get { return (string)Element.Attribute("ShowField") ?? "Title"; }
            set { Element.SetAttributeValue("ShowField", value); }
        }

        public bool AllowMultipleValues
        {
            get { return (bool?)Element.Attribute("Mult") ?? false; }
            set { Element.SetAttributeValue("Mult", value); }
        }
    }

    public class SPFieldCollection : IEnumerable
    {
        private readonly SPList list;

        internal SPFieldCollection(SPList list)
        {
            this.list = list;
        }

        private IEnumerable<XElement> Elements
        {
            get { return list.Element.Elements("Field"); }
        }

        /// A field by its internal name or, failing that, its title.
        public SPField this[string name]
        {
            // Tries the internal name before the title here, while SharePoint's string indexer
            // looks a field up by its display name.
            get { return GetField(name); }
        }

        public SPField this[Guid id]
        {
            get { return Find(f => (Guid)f.Attribute("ID") == id, id.ToString()); }
        }

        public SPField GetField(string name)
        {
            lock (ContentDatabase.Sync)
            {
                XElement field = Elements.FirstOrDefault(f => (string)f.Attribute("Name") == name) ?? Elements.FirstOrDefault(f => (string)f.Attribute("Title") == name);
                if (field == null)
                {
                    throw new ArgumentException("No field " + name + " in the list " + list.Title);
                }
                return SPField.Create(field);
            }
        }

        public SPField GetFieldByInternalName(string name)
        {
            return Find(f => (string)f.Attribute("Name") == name, name);
        }

        public bool ContainsField(string name)
        {
            lock (ContentDatabase.Sync)
            {
                return Elements.Any(f => (string)f.Attribute("Name") == name || (string)f.Attribute("Title") == name);
            }
        }

        /// Adds a single, optional lookup to the list with the given ID under that name.
        public string AddLookup(string displayName, Guid lookupListId, bool bRequired)
        {
            lock (ContentDatabase.Sync)
            {
                // The display name is used unchanged as the internal name and returned; SharePoint
                // derives the internal name, encoding characters such as spaces, and returns that.
                list.Element.Add(new XElement("Field", new XAttribute("ID", Guid.NewGuid()), new XAttribute("Name", displayName), new XAttribute("Title", displayName),
                    new XAttribute("Type", "Lookup"), new XAttribute("List", lookupListId), new XAttribute("Required", bRequired)));
                ContentDatabase.Save();
            }
            return displayName;
        }

        private SPField Find(Func<XElement, bool> match, string name)
        {
            lock (ContentDatabase.Sync)
            {
                XElement field = Elements.FirstOrDefault(match);
                if (field == null)
                {
                    throw new ArgumentException("No field " + name + " in the list " + list.Title);
                }
                return SPField.Create(field);
            }
        }

        public IEnumerator GetEnumerator()
        {
            lock (ContentDatabase.Sync)
            {
                return Elements.Select(SPField.Create).ToList().GetEnumerator();
            }
        }
    }

    public static class SPBuiltInFieldName
    {
        public static readonly string Title = "Title";
    }

    /// A lookup value; its string form is "id;#text". Two values are equal when their IDs are.
    public class SPFieldLookupValue
    {
        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            LookupId = lookupId;
            LookupValue = lookupValue;
        }

        public int LookupId { get; private set; }

        public string LookupValue { get; private set; }

        public override string ToString()
        {
            return LookupId + ";#" + LookupValue;
        }

        public override bool Equals(object obj)
        {
            SPFieldLookupValue other = obj as SPFieldLookupValue;
            return other != null && other.LookupId == LookupId;
        }

        public override int GetHashCode()
        {
            return LookupId;
        }
    }

    /// Lookup values; the string form of 1/A and 2/B is "1;#A;#2;#B".
    public class SPFieldLookupValueCollection : List<SPFieldLookupValue>
    {
        public SPFieldLookupValueCollection() { }

        public SPFieldLookupValueCollection(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return;
            }
            string[] parts = fieldValue.Split(new string[] { ";#" }, StringSplitOptions.None);
            for (int i = 0; i + 1 < parts.Length; i += 2)
            {
                Add(new SPFieldLookupValue(int.Parse(parts[i], CultureInfo.InvariantCulture), parts[i + 1]));
            }
        }

        public override string ToString()
        {
            return string.Join(";#", this.Select(v => v.ToString()));
        }
    }
}
