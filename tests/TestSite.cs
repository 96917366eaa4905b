using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using CybeTix.Newsletter;
using Microsoft.SharePoint;
using Newsletter.Mailing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CybeTix.Newsletter.Tests
{
    /// A site in memory with the feature's list templates, the admin signed in, and the sending
    /// part's lists set up as on its first load.
    internal sealed class TestSite
    {
        internal const string SiteUrl = "http://localhost";
        internal const string SubscriptionPage = SiteUrl + "/Subscription.aspx";
        internal const string SendingPage = SiteUrl + "/Sending.aspx";

        internal readonly SPSite Site;
        internal readonly SendingWebPart Sending;

        static TestSite()
        {
            // Makes this domain look like a web application's, so that System.Web's configuration
            // works while a request's context is set.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        internal TestSite()
        {
            Mails.Clear();
            Site = SPSite.Provision(SiteUrl, null);
            Site.RootWeb.ListTemplates.Install(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ListTemplates.xml"),
                new ResourceManager("CybeTix.Newsletter.Features.CybeTixNewsletter.Resources.Resources", typeof(SendingWebPart).Assembly));
            Site.RootWeb.SiteUsers.Add("admin", "admin@example.com", true);
            Site.RootWeb.ProvisionPage(SubscriptionPage);
            Site.RootWeb.ProvisionPage(SendingPage);
            SignIn("admin");
            Sending = new SendingWebPart { SubscriptionWebPartPageURL = SubscriptionPage, SmtpHostname = "127.0.0.1", LogSending = true, LogSubscription = true };
            Manager.EnsureSchema();
        }

        internal SubscriberManager Manager
        {
            get { return Sending.DataConnectorInst; }
        }

        internal NewsletterMailer Mailer
        {
            get { return Sending.SendingInst; }
        }

        /// A request to the site by the user, or by an anonymous visitor for null.
        internal static void SignIn(string login, string url = SendingPage)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", url, url.Contains("?") ? url.Substring(url.IndexOf('?') + 1) : ""), new HttpResponse(TextWriter.Null));
            if (login != null)
            {
                HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(login, "Forms"), new string[0]);
            }
        }

        /// The form's inputs, as the subscription form hands them on.
        internal static Hashtable Form(string email)
        {
            Hashtable form = new Hashtable();
            form["Email"] = new TextBox { Text = email };
            return form;
        }

        /// The newsletter types of the selection, the given ones checked.
        internal static ListItemCollection Selection(params SPListItem[] types)
        {
            ListItemCollection items = new ListItemCollection();
            foreach (SPListItem type in types)
            {
                items.Add(new ListItem(type.GetFormattedValue("Title"), type.ID.ToString()) { Selected = true });
            }
            return items;
        }
    }

    /// The mails that the README's test command's SMTP server stored in its Maildir.
    internal static class Mails
    {
        private static string Folder
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("NEWSLETTER_MAILDIR") ?? "/tmp/newsletter-mail", "new"); }
        }

        internal static void Clear()
        {
            if (Directory.Exists(Folder))
            {
                foreach (string file in Directory.GetFiles(Folder))
                {
                    File.Delete(file);
                }
            }
        }

        /// Each mail as its headers and its decoded body, in the order they arrived.
        internal static string[] All()
        {
            return Directory.GetFiles(Folder).OrderBy(f => File.GetLastWriteTimeUtc(f)).ThenBy(f => f).Select(f => Decode(File.ReadAllText(f))).ToArray();
        }

        private static string Decode(string mail)
        {
            int split = mail.IndexOf("\n\n", StringComparison.Ordinal);
            string head = mail.Substring(0, split);
            string body = mail.Substring(split + 2);
            if (Regex.IsMatch(head, "Content-Transfer-Encoding: base64", RegexOptions.IgnoreCase))
            {
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Trim()));
            }
            else if (Regex.IsMatch(head, "Content-Transfer-Encoding: quoted-printable", RegexOptions.IgnoreCase))
            {
                body = Regex.Replace(body.Replace("=\r\n", "").Replace("=\n", ""), "(=[0-9A-F]{2})+", m => Encoding.UTF8.GetString(m.Value.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray()));
            }
            return head + "\n\n" + body;
        }
    }
}
