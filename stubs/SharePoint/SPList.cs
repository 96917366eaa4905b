// Stand-in for SharePoint: lists, list templates and views, kept in the content database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Resources;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPListCollection
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPList this[string title]
        {
            get { return Find(l => string.Equals((string)l.Attribute("Title"), title, StringComparison.OrdinalIgnoreCase), title); }
        }

        public SPList this[Guid id]
        {
            get { return Find(l => (Guid)l.Attribute("ID") == id, id.ToString()); }
        }

        private SPList Find(Func<XElement, bool> match, string name)
        {
            lock (ContentDatabase.Sync)
            {
                XElement list = web.Element.Elements("List").FirstOrDefault(match);
                if (list == null)
                {
                    throw new ArgumentException("No list " + name);
                }
                return new SPList(web, list);
            }
        }

        /// Creates a list with the template's fields and views; its title is its name.
        public Guid Add(string name, string description, SPListTemplate template)
        {
            Guid id = Guid.NewGuid();
            lock (ContentDatabase.Sync)
            {
                // The description is dropped here; SharePoint stores it as the new list's
                // Description.
                XElement list = new XElement("List", new XAttribute("ID", id), new XAttribute("Name", name), new XAttribute("Title", name));
                foreach (XElement field in template.Element.Elements("Field"))
                {
                    XElement copy = new XElement(field);
                    copy.SetAttributeValue("ID", Guid.NewGuid());
                    list.Add(copy);
                }
                foreach (XElement view in template.Element.Elements("View"))
                {
                    XElement copy = new XElement(view);
                    copy.SetAttributeValue("ID", Guid.NewGuid());
                    list.Add(copy);
                }
                web.Element.Add(list);
                ContentDatabase.Save();
            }
            return id;
        }
    }

    public class SPListTemplate
    {
        internal readonly XElement Element;

        internal SPListTemplate(XElement element)
        {
            Element = element;
        }
    }

    public class SPListTemplateCollection
    {
        private readonly SPWeb web;

        internal SPListTemplateCollection(SPWeb web)
        {
            this.web = web;
        }

        public SPListTemplate this[string name]
        {
            get
            {
                lock (ContentDatabase.Sync)
                {
                    XElement template = web.Element.Elements("ListTemplate").FirstOrDefault(t => (string)t.Attribute("Name") == name);
                    if (template == null)
                    {
                        throw new ArgumentException("No list template " + name);
                    }
                    return new SPListTemplate(template);
                }
            }
        }

        /// Host side: installs the list templates of a feature's XML file into the web, with each
        /// "$Resources:Key" in it replaced by that key's text from the feature's resources.
        public void Install(string templateFile, ResourceManager resources)
        {
            XElement templates = XElement.Load(templateFile);
            foreach (XText text in templates.DescendantNodes().OfType<XText>())
            {
                text.Value = Localize(text.Value, resources);
            }
            foreach (XAttribute attribute in templates.Descendants().Attributes())
            {
                attribute.Value = Localize(attribute.Value, resources);
            }
            lock (ContentDatabase.Sync)
            {
                foreach (XElement template in templates.Elements("ListTemplate"))
                {
                    web.Element.Elements("ListTemplate").Where(t => (string)t.Attribute("Name") == (string)template.Attribute("Name")).Remove();
                    web.Element.Add(template);
                }
                ContentDatabase.Save();
            }
        }

        private static string Localize(string value, ResourceManager resources)
        {
            return Regex.Replace(value, @"\$Resources:(\w+)", m => resources.GetString(m.Groups[1].Value) ?? m.Groups[1].Value);
        }
    }

    public class SPList
    {
        internal readonly XElement Element;
        private readonly SPWeb web;

        internal SPList(SPWeb web, XElement element)
        {
            this.web = web;
            Element = element;
        }

        public Guid ID
        {
            get { return (Guid)Element.Attribute("ID"); }
        }

        public string Title
        {
            get { return (string)Element.Attribute("Title"); }
            set { Element.SetAttributeValue("Title", value); }
        }

        internal string Name
        {
            get { return (string)Element.Attribute("Name"); }
        }

        public bool OnQuickLaunch
        {
            get { return (bool?)Element.Attribute("OnQuickLaunch") ?? false; }
            set { Element.SetAttributeValue("OnQuickLaunch", value); }
        }

        public SPWeb ParentWeb
        {
            get { return web; }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(this); }
        }

        public SPViewCollection Views
        {
            get { return new SPViewCollection(this); }
        }

        public SPView DefaultView
        {
            get
            {
                lock (ContentDatabase.Sync)
                {
                    return new SPView(Element.Elements("View").First(v => (bool?)v.Attribute("Default") == true));
                }
            }
        }

        /// All stored items, in ID order.
        public SPListItemCollection Items
        {
            get { return GetItems(new SPQuery()); }
        }

        public int ItemCount
        {
            get
            {
                lock (ContentDatabase.Sync)
                {
                    return Element.Elements("Item").Count();
                }
            }
        }

        /// The stored items that the query's CAML selects, as copies that change the list only
        /// when they are updated.
        public SPListItemCollection GetItems(SPQuery query)
        {
            lock (ContentDatabase.Sync)
            {
                IEnumerable<SPListItem> items = Element.Elements("Item").Select(i => new SPListItem(this, new XElement(i), false)).ToList();
                return new SPListItemCollection(this, Caml.Select(this, items, query.Query));
            }
        }

        public void Update()
        {
            ContentDatabase.Save();
        }
    }

    public class SPView
    {
        private readonly XElement element;

        internal SPView(XElement element)
        {
            this.element = element;
        }

        public Guid ID
        {
            get { return (Guid)element.Attribute("ID"); }
        }

        public string Title
        {
            get { return (string)element.Attribute("Title"); }
        }

        /// The CAML of the view: its Where, OrderBy and GroupBy.
        public string Query
        {
            get
            {
                XElement query = element.Element("Query");
                return query == null ? string.Empty : string.Concat(query.Elements().Select(e => e.ToString(SaveOptions.DisableFormatting)));
            }
        }

        public SPViewFieldCollection ViewFields
        {
            get
            {
                XElement fields = element.Element("ViewFields");
                return new SPViewFieldCollection(fields == null ? new List<string>() : fields.Elements("FieldRef").Select(f => (string)f.Attribute("Name")).ToList());
            }
        }
    }

    /// <summary>
    /// Read-only here; SharePoint's SPViewFieldCollection also lets fields be added and removed.
    /// </summary>
    public class SPViewFieldCollection : ReadOnlyCollection<string>
    {
        internal SPViewFieldCollection(IList<string> names) : base(names) { }
    }

    public class SPViewCollection
    {
        private readonly SPList list;

        internal SPViewCollection(SPList list)
        {
            this.list = list;
        }

        public SPView this[string title]
        {
            get { return Find(v => (string)v.Attribute("Title") == title, title); }
        }

        public SPView this[Guid id]
        {
            get { return Find(v => (Guid)v.Attribute("ID") == id, id.ToString()); }
        }

        private SPView Find(Func<XElement, bool> match, string name)
        {
            lock (ContentDatabase.Sync)
            {
                XElement view = list.Element.Elements("View").FirstOrDefault(match);
                if (view == null)
                {
                    throw new ArgumentException("No view " + name);
                }
                return new SPView(view);
            }
        }

        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault)
        {
            // Row limit, paging and bMakeViewDefault are ignored here, so the new view never
            // becomes the default; SharePoint applies all three.
            XElement view = new XElement("View", new XAttribute("ID", Guid.NewGuid()), new XAttribute("Title", strViewName),
                new XElement("ViewFields", strCollViewFields.Cast<string>().Select(f => new XElement("FieldRef", new XAttribute("Name", f)))),
                XElement.Parse("<Query>" + strQuery + "</Query>"));
            lock (ContentDatabase.Sync)
            {
                list.Element.Add(view);
                ContentDatabase.Save();
            }
            return new SPView(view);
        }
    }
}
