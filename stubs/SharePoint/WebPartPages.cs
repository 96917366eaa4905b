// Stand-in for SharePoint: the web parts of a page with their shared settings. Each read of
// WebParts gives new instances with the stored values of their [Personalizable] properties.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPLimitedWebPartManager : IDisposable
    {
        private readonly SPWeb web;
        private readonly XElement page;

        internal SPLimitedWebPartManager(SPWeb web, XElement page)
        {
            this.web = web;
            this.page = page;
        }

        public SPWeb Web
        {
            get { return web; }
        }

        /// <summary>
        /// Gives a plain List&lt;WebPart&gt; of fresh instances, where SharePoint gives an
        /// SPLimitedWebPartCollection.
        /// </summary>
        public List<WebPart> WebParts
        {
            get
            {
                lock (ContentDatabase.Sync)
                {
                    return page.Elements("WebPart").Select(Create).ToList();
                }
            }
        }

        private static WebPart Create(XElement stored)
        {
            Type type = Type.GetType((string)stored.Attribute("Type"), true);
            WebPart part = (WebPart)Activator.CreateInstance(type);
            part.ID = (string)stored.Attribute("ID");
            foreach (XElement property in stored.Elements("Property"))
            {
                PropertyInfo info = type.GetProperty((string)property.Attribute("Name"));
                info.SetValue(part, TypeDescriptor.GetConverter(info.PropertyType).ConvertFromInvariantString(property.Value));
            }
            return part;
        }

        /// Host side: adds the part to the page, or replaces the one with its ID, with the values
        /// of its [Personalizable] properties.
        public void SaveChanges(WebPart part)
        {
            XElement stored = new XElement("WebPart", new XAttribute("ID", part.ID), new XAttribute("Type", part.GetType().FullName + ", " + part.GetType().Assembly.GetName().Name));
            foreach (PropertyInfo info in part.GetType().GetProperties())
            {
                if (info.CanWrite && info.IsDefined(typeof(PersonalizableAttribute), true))
                {
                    object value = info.GetValue(part);
                    if (value != null)
                    {
                        stored.Add(new XElement("Property", new XAttribute("Name", info.Name), TypeDescriptor.GetConverter(info.PropertyType).ConvertToInvariantString(value)));
                    }
                }
            }
            lock (ContentDatabase.Sync)
            {
                page.Elements("WebPart").Where(p => (string)p.Attribute("ID") == part.ID).Remove();
                page.Add(stored);
                ContentDatabase.Save();
            }
        }

        public void Dispose() { }
    }
}
