// Stand-in for SharePoint: list items, queries and attachments. An item is a copy of the stored
// one; Update writes it back (a new item gets its ID, Created and the fields' defaults then).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Has only Published and Draft, while SharePoint's SPFileLevel also has Checkout (255).
    /// </summary>
    public enum SPFileLevel
    {
        Published = 1,
        Draft = 2
    }

    public class SPQuery
    {
        public string Query { get; set; }
    }

    public class SPListItem
    {
        private readonly SPList list;
        internal readonly XElement Element;
        private bool isNew;

        internal SPListItem(SPList list, XElement element, bool isNew)
        {
            this.list = list;
            Element = element;
            this.isNew = isNew;
        }

        public int ID
        {
            get { return (int?)Element.Attribute("ID") ?? 0; }
        }

        public SPWeb Web
        {
            get { return list.ParentWeb; }
        }

        public SPFieldCollection Fields
        {
            get { return list.Fields; }
        }

        /// Draft when the content database marks the item so (Level="Draft").
        public SPFileLevel Level
        {
            get { return (string)Element.Attribute("Level") == "Draft" ? SPFileLevel.Draft : SPFileLevel.Published; }
        }

        public SPAttachmentCollection Attachments
        {
            get { return new SPAttachmentCollection("Lists/" + list.Name + "/Attachments/" + ID + "/"); }
        }

        public object this[string name]
        {
            get
            {
                if (name == "ID")
                {
                    return ID;
                }
                if (name == "Created")
                {
                    return (DateTime?)Element.Attribute("Created");
                }
                return GetValue(list.Fields[name]);
            }
            set { SetValue(list.Fields[name], value); }
        }

        public object this[Guid id]
        {
            get { return GetValue(list.Fields[id]); }
            set { SetValue(list.Fields[id], value); }
        }

        internal string Stored(SPField field)
        {
            XElement value = Element.Elements("Value").FirstOrDefault(v => (string)v.Attribute("Field") == field.InternalName);
            return value == null ? null : value.Value;
        }

        /// A multi lookup of a stored item is a collection, empty when unset; of a new item, null.
        private object GetValue(SPField field)
        {
            string stored = Stored(field);
            if (stored == null)
            {
                bool multi = field is SPFieldLookup && ((SPFieldLookup)field).AllowMultipleValues;
                return multi && !isNew ? new SPFieldLookupValueCollection() : null;
            }
            return field.FromStored(stored);
        }

        private void SetValue(SPField field, object value)
        {
            Element.Elements("Value").Where(v => (string)v.Attribute("Field") == field.InternalName).Remove();
            string stored = ToStored(field, value);
            if (stored != null)
            {
                Element.Add(new XElement("Value", new XAttribute("Field", field.InternalName), stored));
            }
        }

        /// Converts a value to the text stored for the field's type.
        private string ToStored(SPField field, object value)
        {
            if (value == null)
            {
                return null;
            }
            if (field.Type == "Boolean")
            {
                return value is bool ? ((bool)value ? "TRUE" : "FALSE") : (SPField.ToBoolean(value.ToString()) ? "TRUE" : "FALSE");
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("o", CultureInfo.InvariantCulture);
            }
            if (value is SPUser)
            {
                return ((SPUser)value).ID + ";#" + ((SPUser)value).LoginName;
            }
            if (value is int && field is SPFieldLookup)
            {
                SPFieldLookup lookup = (SPFieldLookup)field;
                SPList target = list.ParentWeb.Lists[new Guid(lookup.LookupList)];
                SPListItem item = target.GetItems(new SPQuery { Query = "<Where><Eq><FieldRef Name='ID'/><Value Type='Counter'>" + value + "</Value></Eq></Where>" }).Cast<SPListItem>().FirstOrDefault();
                return value + ";#" + (item == null ? string.Empty : item.Stored(target.Fields.GetFieldByInternalName(lookup.LookupField)));
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// The display text of a field, HTML-encoded; throws ArgumentException for an unknown field.
        public string GetFormattedValue(string fieldName)
        {
            if (fieldName == "ID")
            {
                return ID.ToString(CultureInfo.InvariantCulture);
            }
            SPField field = list.Fields.GetField(fieldName);
            string stored = Stored(field);
            string text;
            if (stored == null)
            {
                text = string.Empty;
            }
            else if (field.Type == "Lookup" || field.Type == "User")
            {
                text = string.Join("; ", new SPFieldLookupValueCollection(stored).Select(v => v.LookupValue));
            }
            else if (field.Type == "Boolean")
            {
                text = SPField.ToBoolean(stored) ? "Yes" : "No";
            }
            else if (field.Type == "DateTime")
            {
                text = ((DateTime)field.FromStored(stored)).ToString(CultureInfo.CurrentCulture);
            }
            else
            {
                text = stored;
            }
            return HttpUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Sets only ID and Created on a new item. SharePoint's Update also writes Modified, Author
        /// and Editor; this stub writes none of them, on new or existing items.
        /// </summary>
        public void Update()
        {
            lock (ContentDatabase.Sync)
            {
                if (isNew)
                {
                    Element.SetAttributeValue("ID", ContentDatabase.NextId(list.Element, "NextID"));
                    Element.SetAttributeValue("Created", DateTime.Now);
                    foreach (SPField field in list.Fields)
                    {
                        if (field.DefaultValue != null && Stored(field) == null)
                        {
                            SetValue(field, field.DefaultValue);
                        }
                    }
                    isNew = false;
                }
                list.Element.Elements("Item").Where(i => (int)i.Attribute("ID") == ID).Remove();
                XElement next = list.Element.Elements("Item").FirstOrDefault(i => (int)i.Attribute("ID") > ID);
                if (next == null)
                {
                    list.Element.Add(new XElement(Element));
                }
                else
                {
                    next.AddBeforeSelf(new XElement(Element));
                }
                ContentDatabase.Save();
            }
        }

        public void Delete()
        {
            lock (ContentDatabase.Sync)
            {
                list.Element.Elements("Item").Where(i => (int)i.Attribute("ID") == ID).Remove();
                ContentDatabase.Save();
            }
        }
    }

    public class SPListItemCollection : IEnumerable
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            this.list = list;
            this.items = items;
        }

        public int Count
        {
            get { return items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return items[index]; }
        }

        /// A new item of the list; it is stored by its Update.
        public SPListItem Add()
        {
            return new SPListItem(list, new XElement("Item"), true);
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }
    }

    /// The names of an item's attachments: the files of its folder beside the content database.
    public class SPAttachmentCollection : IEnumerable
    {
        private readonly string urlPrefix;

        internal SPAttachmentCollection(string urlPrefix)
        {
            this.urlPrefix = urlPrefix;
        }

        /// <summary>
        /// Gives a relative prefix ("Lists/&lt;list name&gt;/Attachments/&lt;ID&gt;/"), where
        /// SharePoint gives the absolute URL of the attachments folder. This collection also lacks
        /// SharePoint's Count, Add and Delete.
        /// </summary>
        public string UrlPrefix
        {
            get { return urlPrefix; }
        }

        public IEnumerator GetEnumerator()
        {
            string folder = ContentDatabase.FileFolder == null ? null : Path.Combine(ContentDatabase.FileFolder, urlPrefix);
            if (folder == null || !Directory.Exists(folder))
            {
                return Enumerable.Empty<string>().GetEnumerator();
            }
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).GetEnumerator();
        }
    }

    public class SPFile
    {
        private readonly string path;

        internal SPFile(string path)
        {
            this.path = path;
        }

        public string Name
        {
            get { return Path.GetFileName(path); }
        }

        public Stream OpenBinaryStream()
        {
            return File.OpenRead(path);
        }
    }
}
