// Stand-in for SharePoint: the farm, which is this machine as a single server, and the web
// application's outbound mail sender, a setting kept with the site.
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Administration
{
    public enum SPServerRole
    {
        WebFrontEnd,
        Application,
        SingleServer
    }

    public class SPFarm
    {
        private static readonly SPFarm local = new SPFarm();

        public static SPFarm Local
        {
            get { return local; }
        }

        public SPServerCollection Servers
        {
            get { return new SPServerCollection(); }
        }
    }

    public class SPServerCollection : List<SPServer>
    {
        internal SPServerCollection()
        {
            Add(new SPServer());
        }
    }

    public class SPServer
    {
        public string Name
        {
            get { return Environment.MachineName; }
        }

        public SPServerRole Role
        {
            // Fixed at SingleServer in this stub, unlike SharePoint, which gives each server's
            // actual role in the farm.
            get { return SPServerRole.SingleServer; }
        }

        public List<SPServiceInstance> ServiceInstances
        {
            get { return new List<SPServiceInstance>(); }
        }
    }

    public class SPServiceInstance
    {
        public List<string> Roles
        {
            get { return new List<string>(); }
        }
    }

    public class SPWebApplication
    {
        private readonly SPSite site;

        internal SPWebApplication(SPSite site)
        {
            this.site = site;
        }

        public string OutboundMailSenderAddress
        {
            get { return (string)site.Element.Attribute("OutboundMailSenderAddress"); }
            set
            {
                site.Element.SetAttributeValue("OutboundMailSenderAddress", value);
                // The setter writes the change to disk at once here, while SharePoint keeps it
                // until the web application's Update is called.
                ContentDatabase.Save();
            }
        }
    }
}
