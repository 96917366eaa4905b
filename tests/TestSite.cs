using System;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using CybeTix.Newsletter;
using Microsoft.SharePoint;
using Newsletter.Mailing;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CybeTix.Newsletter.Tests
{
    /// A site as the example host sets it up, with its content database in a file: the feature's
    /// list templates, the admin, and the two parts on their pages. Unless told otherwise, the
    /// sending part has had its first load, which creates and seeds the lists.
    internal sealed class TestSite
    {
        internal const string SiteUrl = "http://localhost";
        internal const string SubscriptionPage = SiteUrl + "/Subscription.aspx";
        internal const string SendingPage = SiteUrl + "/Sending.aspx";
        internal static readonly string ContentFile = Path.Combine(Path.GetTempPath(), "newsletter-tests.xml");

        internal SPSite Site;
        internal SendingWebPart Sending;

        static TestSite()
        {
            // Makes this domain look like a web application's, so that System.Web's configuration
            // works while a request's context is set.
            AppDomain.CurrentDomain.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
        }

        internal TestSite(bool firstLoad = true, string templates = null)
        {
            Mails.Clear();
            File.Delete(ContentFile);
            Site = SPSite.Provision(SiteUrl, ContentFile);
            Site.RootWeb.ListTemplates.Install(templates ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ListTemplates.xml"),
                new ResourceManager("CybeTix.Newsletter.Features.CybeTixNewsletter.Resources.Resources", typeof(SendingWebPart).Assembly));
            Site.RootWeb.SiteUsers.Add("admin", "admin@example.com", true);
            Site.WebApplication.OutboundMailSenderAddress = "portal@example.com";
            SignIn("admin");
            Sending = new SendingWebPart { ID = "SendingWebPart", SubscriptionWebPartPageURL = SubscriptionPage, InternalLinkBaseURL = SiteUrl, SmtpHostname = "127.0.0.1", LogSending = true, LogSubscription = true, SendStatusyMail = true };
            Site.RootWeb.ProvisionPage(SubscriptionPage).SaveChanges(new SubscriptionWebPart { ID = "SubscriptionWebPart", SendingWebPartPageURL = SendingPage,
                ConfirmationEmailSenderEmail = "confirm@example.com", ActivationEmailBodyText = "Confirm [SubscriptionsList]: [ActivationLink]", ChangedEmailBodyText = "Confirm: [ActivationLink]" });
            if (firstLoad)
            {
                Manager.EnsureSchema();
                // Outside a web application the resources give their keys, and the seeded type's
                // sender address is its key; an editor gives it a real one.
                SPListItem type = Item("Newslettertype", 1);
                type["SenderEmail"] = "news@example.com";
                type.Update();
            }
            Site.RootWeb.ProvisionPage(SendingPage).SaveChanges(Sending);
        }

        internal SubscriberManager Manager
        {
            get { return Sending.DataConnectorInst; }
        }

        internal SPWeb Web
        {
            get { return Site.RootWeb; }
        }

        /// Changes the stored settings of the part on the page, as an editor does in the tool pane.
        internal void Configure<T>(string page, Action<T> change) where T : WebPart
        {
            Microsoft.SharePoint.WebPartPages.SPLimitedWebPartManager manager = Web.GetLimitedWebPartManager(page, PersonalizationScope.Shared);
            T part = (T)manager.WebParts[0];
            change(part);
            manager.SaveChanges(part);
        }

        /// Edits the content database file, as a user does while the host is stopped.
        internal void EditContent(Action<XElement> edit)
        {
            XElement content = XElement.Load(ContentFile);
            edit(content);
            content.Save(ContentFile);
            Site = SPSite.Provision(SiteUrl, ContentFile);
        }

        /// A request to the site by the user, or by an anonymous visitor for null.
        internal static void SignIn(string login)
        {
            HttpContext.Current = new HttpContext(new HttpRequest("", SendingPage, ""), new HttpResponse(TextWriter.Null));
            if (login != null)
            {
                HttpContext.Current.User = new GenericPrincipal(new GenericIdentity(login, "Forms"), new string[0]);
            }
        }

        internal SPListItem Add(string list, params object[] fieldValues)
        {
            SPListItem item = Web.Lists[list].Items.Add();
            for (int i = 0; i < fieldValues.Length; i += 2)
            {
                if (fieldValues[i] is Guid)
                {
                    item[(Guid)fieldValues[i]] = fieldValues[i + 1];
                }
                else
                {
                    item[(string)fieldValues[i]] = fieldValues[i + 1];
                }
            }
            item.Update();
            return item;
        }

        internal SPListItem Type(string title, bool sendOnSubscription = false)
        {
            return Add("Newslettertype", "Title", title, "SenderName", "News", "SenderEmail", "news@example.com", "SendOnSubscription", sendOnSubscription);
        }

        internal SPListItem Newsletter(string title, SPListItem type, DateTime? sent = null)
        {
            return Add("Newsletter", "Title", title, "Subject", title + " subject", "BodyTEXT", title + " text", "BodyHTML", "<p>" + title + " html</p>",
                Sending.TypedeclarationLookupFieldID, type.ID, "SentDate", sent);
        }

        internal SPListItem Subscriber(string email, bool verified, params SPListItem[] types)
        {
            return Add("Subscriber", "Email", email, "Verified", verified, "Key", MailHelpers.CreateRandomKey(), Sending.SubscriptionLookupFieldID, Lookups(types));
        }

        internal static SPFieldLookupValueCollection Lookups(params SPListItem[] items)
        {
            SPFieldLookupValueCollection values = new SPFieldLookupValueCollection();
            values.AddRange(items.Select(i => new SPFieldLookupValue(i.ID, i.GetFormattedValue("Title"))));
            return values;
        }

        /// The stored item with the ID, read anew.
        internal SPListItem Item(string list, int id)
        {
            return Web.Lists[list].Items.Cast<SPListItem>().SingleOrDefault(i => i.ID == id);
        }

        internal string[] Log()
        {
            return Web.Lists["Log"].Items.Cast<SPListItem>().Select(i => i.GetFormattedValue("Title") + " " + i.GetFormattedValue("Email")).ToArray();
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

        /// Each mail as its headers and its decoded body, with LF line ends, in the order they arrived
        /// (the server numbers its deliveries with Q in the file names).
        internal static string[] All()
        {
            if (!Directory.Exists(Folder))
            {
                return new string[0];
            }
            return Directory.GetFiles(Folder).OrderBy(f => int.Parse(Regex.Match(Path.GetFileName(f), "Q(\\d+)").Groups[1].Value)).Select(f => Decode(File.ReadAllText(f))).ToArray();
        }

        /// Waits up to ten seconds for the count of mails, for sendings on the background thread.
        internal static string[] WaitFor(int count)
        {
            for (int i = 0; i < 100 && All().Length < count; i++)
            {
                Thread.Sleep(100);
            }
            return All();
        }

        internal static string To(string address)
        {
            return All().Single(m => m.Contains("To: " + address));
        }

        private static string Decode(string mail)
        {
            int split = mail.IndexOf("\n\n", StringComparison.Ordinal);
            string head = mail.Substring(0, split);
            string body = mail.Substring(split + 2);
            if (Regex.IsMatch(head, "Content-Transfer-Encoding: base64", RegexOptions.IgnoreCase))
            {
                body = Encoding.UTF8.GetString(Convert.FromBase64String(body.Trim())).TrimStart('\uFEFF');
            }
            else if (Regex.IsMatch(head, "Content-Transfer-Encoding: quoted-printable", RegexOptions.IgnoreCase))
            {
                body = Regex.Replace(body.Replace("=\r\n", "").Replace("=\n", ""), "(=[0-9A-F]{2})+", m => Encoding.UTF8.GetString(m.Value.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries).Select(h => Convert.ToByte(h, 16)).ToArray()));
            }
            Match boundary = Regex.Match(head, "boundary=\"?([^\"\\r\\n;]+)");
            if (boundary.Success)
            {
                body = string.Join("\n", body.Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None).Select(p => p.Contains("\n\n") ? Decode(p.TrimStart('\r', '\n')) : p));
            }
            return (head + "\n\n" + body).Replace("\r\n", "\n");
        }
    }
}
