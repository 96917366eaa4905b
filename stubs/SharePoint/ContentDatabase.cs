// Stand-in for SharePoint: the content database. The sites, their users, list templates, lists
// (fields, views, items) and pages with their web parts' settings live in one XML tree, read from
// a file at start and written back after each change; without a file it stays in memory.
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal static class ContentDatabase
    {
        internal static readonly object Sync = new object();
        internal static XElement Root = new XElement("ContentDatabase");
        internal static string FilePath;

        internal static void Load(string file)
        {
            lock (Sync)
            {
                FilePath = file;
                Root = file != null && File.Exists(file) ? XElement.Load(file) : new XElement("ContentDatabase");
            }
        }

        internal static void Save()
        {
            lock (Sync)
            {
                if (FilePath == null)
                {
                    return;
                }
                // Entitized so that the CR of a CRLF in a text survives the next load.
                XmlWriterSettings settings = new XmlWriterSettings { Indent = true, NewLineHandling = NewLineHandling.Entitize };
                using (XmlWriter writer = XmlWriter.Create(FilePath, settings))
                {
                    Root.Save(writer);
                }
            }
        }

        /// The folder where the files of the content database lie, such as attachments.
        internal static string FileFolder
        {
            get { return FilePath == null ? null : Path.GetDirectoryName(Path.GetFullPath(FilePath)); }
        }

        /// The path of a URL, whether absolute or relative to the site root.
        internal static string PathOf(string url)
        {
            Uri uri = new Uri(new Uri("http://localhost/"), url);
            return Uri.UnescapeDataString(uri.AbsolutePath);
        }

        internal static XElement FindSite(string url)
        {
            string path = PathOf(url);
            lock (Sync)
            {
                XElement site = Root.Elements("Site")
                    .Where(s => path.StartsWith(PathOf((string)s.Attribute("Url")).TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase)
                        || path.Equals(PathOf((string)s.Attribute("Url")).TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(s => ((string)s.Attribute("Url")).Length)
                    .FirstOrDefault();
                if (site == null)
                {
                    throw new FileNotFoundException("No site at " + url);
                }
                return site;
            }
        }

        internal static XElement FindSite(Guid id)
        {
            lock (Sync)
            {
                XElement site = Root.Elements("Site").FirstOrDefault(s => (Guid)s.Attribute("ID") == id);
                if (site == null)
                {
                    throw new FileNotFoundException("No site with the ID " + id);
                }
                return site;
            }
        }

        internal static int NextId(XElement e, string counter)
        {
            int id = (int?)e.Attribute(counter) ?? 1;
            e.SetAttributeValue(counter, id + 1);
            return id;
        }
    }
}
