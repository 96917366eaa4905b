// Stand-in for SharePoint: site collections, webs, users and elevated code. A site has one web;
// a web opened under RunWithElevatedPrivileges runs as the system account, any other as the
// user signed in to the current request (null for an anonymous visitor).
using System;
using System.Linq;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPSite : IDisposable
    {
        internal readonly XElement Element;
        private SPWeb rootWeb;

        public SPSite(string requestUrl) : this(ContentDatabase.FindSite(requestUrl)) { }

        public SPSite(Guid id) : this(ContentDatabase.FindSite(id)) { }

        internal SPSite(XElement element)
        {
            Element = element;
        }

        /// Host side: loads the content database from the file (a new one when the file is null
        /// or missing) and returns the site at the URL, created when the database has none.
        public static SPSite Provision(string url, string contentFile)
        {
            ContentDatabase.Load(contentFile);
            lock (ContentDatabase.Sync)
            {
                XElement site = ContentDatabase.Root.Elements("Site").FirstOrDefault(s => ContentDatabase.PathOf((string)s.Attribute("Url")) == ContentDatabase.PathOf(url));
                if (site == null)
                {
                    site = new XElement("Site", new XAttribute("ID", Guid.NewGuid()), new XAttribute("WebID", Guid.NewGuid()), new XAttribute("Url", url.TrimEnd('/')));
                    ContentDatabase.Root.Add(site);
                    ContentDatabase.Save();
                }
                return new SPSite(site);
            }
        }

        public Guid ID
        {
            get { return (Guid)Element.Attribute("ID"); }
        }

        public string Url
        {
            get { return (string)Element.Attribute("Url"); }
        }

        public SPWeb RootWeb
        {
            get
            {
                if (rootWeb == null)
                {
                    rootWeb = OpenWeb();
                }
                return rootWeb;
            }
        }

        public SPWebApplication WebApplication
        {
            get { return new SPWebApplication(this); }
        }

        public SPWeb OpenWeb()
        {
            return new SPWeb(this);
        }

        public SPWeb OpenWeb(Guid webId)
        {
            SPWeb web = new SPWeb(this);
            if (web.ID != webId)
            {
                throw new System.IO.FileNotFoundException("No web with the ID " + webId);
            }
            return web;
        }

        /// <summary>
        /// Releases nothing, unlike SharePoint, where Dispose frees the site's resources along with
        /// its RootWeb.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        private readonly SPSite site;
        private readonly SPUser currentUser;

        internal SPWeb(SPSite site)
        {
            this.site = site;
            currentUser = SPSecurity.Elevated ? SPUser.System : SiteUsers.FromContext(HttpContext.Current);
        }

        public bool AllowUnsafeUpdates { get; set; }

        public Guid ID
        {
            get { return (Guid)site.Element.Attribute("WebID"); }
        }

        public string Url
        {
            get { return site.Url; }
        }

        public SPSite Site
        {
            get { return site; }
        }

        /// The user this web was opened for; fixed when it was opened.
        public SPUser CurrentUser
        {
            get { return currentUser; }
        }

        public bool UserIsWebAdmin
        {
            get { return currentUser != null && currentUser.IsSiteAdmin; }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public SPListTemplateCollection ListTemplates
        {
            get { return new SPListTemplateCollection(this); }
        }

        public SPUserCollection SiteUsers
        {
            get { return new SPUserCollection(site.Element); }
        }

        internal XElement Element
        {
            get { return site.Element; }
        }

        /// A file of the site, relative to its URL; attachments lie in the content database's
        /// folder.
        public SPFile GetFile(string url)
        {
            string relative = ContentDatabase.PathOf(url).Substring(ContentDatabase.PathOf(Url).TrimEnd('/').Length).TrimStart('/');
            return new SPFile(System.IO.Path.Combine(ContentDatabase.FileFolder ?? ".", relative));
        }

        /// The web part manager of a page of this site; throws for a page the site has not.
        public SPLimitedWebPartManager GetLimitedWebPartManager(string pageUrl, PersonalizationScope scope)
        {
            lock (ContentDatabase.Sync)
            {
                XElement page = FindPage(pageUrl);
                if (page == null)
                {
                    throw new System.IO.FileNotFoundException("No page at " + pageUrl);
                }
                return new SPLimitedWebPartManager(this, page);
            }
        }

        /// Host side: the web part manager of a page, which is added when the site has not got it.
        public SPLimitedWebPartManager ProvisionPage(string pageUrl)
        {
            lock (ContentDatabase.Sync)
            {
                XElement page = FindPage(pageUrl);
                if (page == null)
                {
                    page = new XElement("Page", new XAttribute("Url", ContentDatabase.PathOf(pageUrl)));
                    Element.Add(page);
                    ContentDatabase.Save();
                }
                return new SPLimitedWebPartManager(this, page);
            }
        }

        private XElement FindPage(string pageUrl)
        {
            if (string.IsNullOrEmpty(pageUrl))
            {
                return null;
            }
            string path = ContentDatabase.PathOf(pageUrl);
            return Element.Elements("Page").FirstOrDefault(p => string.Equals((string)p.Attribute("Url"), path, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Releases nothing, unlike SharePoint, where disposing a web frees its resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPUser
    {
        internal static readonly SPUser System = new SPUser(new XElement("User", new XAttribute("ID", 1073741823), new XAttribute("LoginName", "SHAREPOINT\\system"), new XAttribute("Email", ""), new XAttribute("IsSiteAdmin", true)));

        private readonly XElement element;

        internal SPUser(XElement element)
        {
            this.element = element;
        }

        public int ID
        {
            get { return (int)element.Attribute("ID"); }
        }

        public string LoginName
        {
            get { return (string)element.Attribute("LoginName"); }
        }

        public string Email
        {
            get { return (string)element.Attribute("Email") ?? string.Empty; }
        }

        public bool IsSiteAdmin
        {
            get { return (bool?)element.Attribute("IsSiteAdmin") ?? false; }
        }
    }

    public class SPUserCollection
    {
        private readonly XElement site;

        internal SPUserCollection(XElement site)
        {
            this.site = site;
        }

        public SPUser GetByID(int id)
        {
            lock (ContentDatabase.Sync)
            {
                XElement user = site.Elements("User").FirstOrDefault(u => (int)u.Attribute("ID") == id);
                if (user == null)
                {
                    // An unknown ID throws ArgumentException here, where SharePoint throws an
                    // SPException.
                    throw new ArgumentException("No user with the ID " + id);
                }
                return new SPUser(user);
            }
        }

        /// Host side: adds a user, or updates the one with the same login name.
        public SPUser Add(string loginName, string email, bool isSiteAdmin)
        {
            // Takes an admin flag and returns the user, unlike SharePoint's Add, which takes a
            // display name and notes and returns nothing.
            lock (ContentDatabase.Sync)
            {
                XElement user = Ensure(loginName);
                user.SetAttributeValue("Email", email);
                user.SetAttributeValue("IsSiteAdmin", isSiteAdmin);
                ContentDatabase.Save();
                return new SPUser(user);
            }
        }

        /// The user signed in to the request, added on the first visit; null when anonymous.
        internal SPUser FromContext(HttpContext context)
        {
            if (context == null || context.User == null || !context.User.Identity.IsAuthenticated)
            {
                return null;
            }
            lock (ContentDatabase.Sync)
            {
                return new SPUser(Ensure(context.User.Identity.Name));
            }
        }

        private XElement Ensure(string loginName)
        {
            XElement user = site.Elements("User").FirstOrDefault(u => string.Equals((string)u.Attribute("LoginName"), loginName, StringComparison.OrdinalIgnoreCase));
            if (user == null)
            {
                user = new XElement("User", new XAttribute("ID", ContentDatabase.NextId(site, "NextUserID")), new XAttribute("LoginName", loginName));
                site.Add(user);
                ContentDatabase.Save();
            }
            return user;
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        [ThreadStatic]
        private static int elevation;

        internal static bool Elevated
        {
            get { return elevation > 0; }
        }

        /// <summary>
        /// Only a thread-static counter changes, so webs opened inside get the system account. No
        /// Windows identity changes here, unlike SharePoint, which runs the code as the application
        /// pool identity.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            elevation++;
            try
            {
                secureCode();
            }
            finally
            {
                elevation--;
            }
        }
    }
}
