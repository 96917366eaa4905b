/*
 * Tests the sending web part. Each test builds a fresh TestSite and drives the sending page
 * through a PartHost signed in as "admin". They cover first-load setup and stored IDs, template
 * errors, the newsletter picker, previews, test and full sends, errors from the sending thread,
 * the trial cap and the About verb. A test opens the page with Get before any Post, because Post
 * reposts the previous page's form. Mails are read back through Mails and log entries through
 * site.Log().
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Xunit;

namespace CybeTix.Newsletter.Tests
{
    /// The editors' jobs on the sending page, driven as the host drives the part, signed in as admin.
    public class SendingPageTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts with a PartHost that has
        /// no previous page.
        /// </summary>
        private readonly PartHost page = new PartHost();

        /// <summary>
        /// Reads the part afresh from the site's manager, so the asserts check what PartHost saved
        /// rather than the in-memory instance.
        /// </summary>
        private static SendingWebPart Stored(TestSite site)
        {
            return (SendingWebPart)site.Web.GetLimitedWebPartManager(TestSite.SendingPage, PersonalizationScope.Shared).WebParts[0];
        }

        [Fact]
        public void FirstLoadCreatesTheListsViewsAndLookupsAndStoresThemInTheSettings()
        {
            // The site is built with firstLoad: false, so the Get below is the request that must
            // create the lists, views and lookups that the asserts check.
            TestSite site = new TestSite(firstLoad: false);

            string html = page.Get(TestSite.SendingPage, "admin");

            SendingWebPart stored = Stored(site);
            Assert.Equal(site.Web.Lists["Subscriber"].ID, stored.SubscriberSPListID);
            Assert.Equal(site.Web.Lists["Newslettertype"].ID, stored.NewsletterTypeSPListID);
            Assert.Equal(site.Web.Lists["Newsletter"].ID, stored.NewsletterSPListID);
            Assert.Equal(site.Web.Lists["Log"].ID, stored.LogSPListID);
            Assert.Equal(site.Web.Lists["Subscriber"].Views["DEFAULT_SubscriptionView"].ID, stored.SubscriberSubscriptionViewID);
            Assert.NotNull(site.Web.Lists["Log"].Views["LoggingSendingView"]);
            Assert.NotNull(site.Web.Lists["Log"].Views["LoggingSubscriptionView"]);
            Assert.True(site.Web.Lists["Subscriber"].Fields[stored.SubscriptionLookupFieldID] is SPFieldLookup);
            Assert.True(site.Web.Lists["Subscriber"].Fields[stored.SendingsLookupFieldID] is SPFieldLookup);
            Assert.True(site.Web.Lists["Newsletter"].Fields[stored.TypedeclarationLookupFieldID].Required);
            // The sample type and newsletter carry the default resource titles. A lookup is stored
            // as "ID;#Title", so "1;#..." points the sample newsletter at type 1.
            Assert.Equal("FIELD_NewslettertypeTitle_DEFAULT1", site.Item("Newslettertype", 1)["Title"]);
            Assert.Equal("1;#FIELD_NewslettertypeTitle_DEFAULT1", site.Item("Newsletter", 1)[stored.TypedeclarationLookupFieldID]);
            Assert.Contains(">FIELD_NewsletterTitle_DEFAULT1</option>", html);
            // A second Get must render exactly the same HTML, so the setup on first load may not
            // run again or add anything.
            Assert.Equal(html, page.Get(TestSite.SendingPage, "admin"));
        }

        [Theory]
        [InlineData("Subscriber", "Key", null, "ERR_FieldNotFound")]
        [InlineData("Newsletter", "Subject", "Required", "ERR_FieldValidationFailed")]
        [InlineData("Subscriber", "Format", "Default", "ERR_MissingDefault")]
        public void AListThatLacksAFieldOrHasAWrongOneShowsItsMessage(string list, string field, string attribute, string message)
        {
            // Each case loads the list templates from the output folder and takes out one field,
            // or only one attribute of it. It also drops every FieldRef to that field, saves the
            // result to a temp file and builds the site from it. The part must then show that
            // case's message in place of its controls, which is checked by the missing preview
            // button.
            XElement templates = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ListTemplates.xml"));
            XElement template = templates.Elements("ListTemplate").Single(t => (string)t.Attribute("Name") == list);
            XElement definition = template.Elements("Field").Single(f => (string)f.Attribute("Name") == field);
            if (attribute == null)
            {
                definition.Remove();
            }
            else
            {
                definition.Attribute(attribute).Remove();
            }
            template.Descendants("FieldRef").Where(f => (string)f.Attribute("Name") == field).Remove();
            // Every case writes the same temp file, overwriting the previous case's templates.
            string file = Path.Combine(Path.GetTempPath(), "newsletter-templates.xml");
            templates.Save(file);
            new TestSite(firstLoad: false, templates: file);

            string html = page.Get(TestSite.SendingPage, "admin");

            Assert.Contains(message, html);
            Assert.DoesNotContain("btPreviewTEXT", html);
        }

        [Fact]
        public void PickerOffersTheUnsentNewslettersOrAllAndMarksADraft()
        {
            TestSite site = new TestSite();
            SPListItem sent = site.Newsletter("Sent", site.Item("Newslettertype", 1), DateTime.Now);
            // Marks sample newsletter 1 as a draft in the site's content. The default picker then
            // lists it with a pending marker, while the newsletter sent just now is left out.
            site.EditContent(content => content.Descendants("Item").Single(i => (string)i.Parent.Attribute("Name") == "Newsletter" && (int)i.Attribute("ID") == 1).SetAttributeValue("Level", "Draft"));

            string html = page.Get(TestSite.SendingPage, "admin");
            Assert.Contains(">FIELD_NewsletterTitle_DEFAULT1</option>", html);
            Assert.DoesNotContain(">Sent</option>", html);
            Assert.Contains("ApprovalStatusPending", html);

            // Any postback button carries the view-mode change; switching rblNewsletterViewMode to
            // All brings the sent newsletter back into the picker.
            html = page.Post("admin", "btPreviewTEXT", "rblNewsletterViewMode", "All");
            Assert.Contains(">Sent</option>", html);
        }

        [Fact]
        public void WithNoUnsentNewsletterThePickerSaysSoAndHidesTheButtons()
        {
            TestSite site = new TestSite();
            SPListItem sample = site.Item("Newsletter", 1);
            // Giving the only newsletter a SentDate leaves nothing unsent, so the picker shows the
            // placeholder option with value -1 and the buttons are not rendered.
            sample["SentDate"] = DateTime.Now;
            sample.Update();

            string html = page.Get(TestSite.SendingPage, "admin");

            Assert.Contains("value=\"-1\">LI_NoNewsletter</option>", html);
            Assert.DoesNotContain("btPreviewTEXT", html);
            Assert.DoesNotContain("btSubmit", html);
        }

        [Fact]
        public void PreviewFillsTheFirstSubscribersPlaceholdersAndLinksAsTextAndAsHtml()
        {
            TestSite site = new TestSite();
            SPListItem type = site.Item("Newslettertype", 1);
            // The salutation holds markup, which both previews must show HTML-encoded. The
            // newsletter body holds placeholders and a CRLF; the subscriber added here is the one
            // whose values the preview uses.
            SPListItem subscriber = site.Add("Subscriber", "Email", "vera@example.com", "Salutation", "Ms. <i>V</i>", "Key", "0123456789abcdef");
            SPListItem newsletter = site.Add("Newsletter", "Title", "Issue", "Subject", "Issue [Title]", "BodyTEXT", "Hello [Salutation] [Email]\r\nBye", "BodyHTML", "<p>Hello [Salutation]</p>",
                site.Sending.TypedeclarationLookupFieldID, type.ID);
            page.Get(TestSite.SendingPage, "admin");

            string html = page.Post("admin", "btPreviewTEXT", "ddlNewsletter", newsletter.ID.ToString());
            // Worked text preview: the subject "Issue [Title]" becomes "Issue" plus the type's
            // title in bold. [Salutation] and [Email] are filled and encoded, and the CRLF becomes
            // <br/>. The footer adds an edit link with the key, and an unsubscribe link with the
            // key and the type's ID.
            Assert.Contains("<b>Issue FIELD_NewslettertypeTitle_DEFAULT1</b><br/><br/>Hello Ms. &lt;i&gt;V&lt;/i&gt; vera@example.com<br/>Bye<br/>Edit your subscription: " + TestSite.SubscriptionPage + "?mode=edit&key=0123456789abcdef"
                + " - Unsubscribe: " + TestSite.SubscriptionPage + "?mode=unsubscribe&key=0123456789abcdef&id=" + type.ID, html);

            html = page.Post("admin", "btPreviewHTML", "ddlNewsletter", newsletter.ID.ToString());
            Assert.Contains("<p>Hello Ms. &lt;i&gt;V&lt;/i&gt;</p><br/>Edit your subscription: <a href=\"" + TestSite.SubscriptionPage + "?mode=edit&key=0123456789abcdef\">EditSubscription</a>", html);

            subscriber.Delete();
            // With the subscriber gone no preview can be built. Post with no values reposts the
            // newsletter still selected in the picker.
            Assert.Contains("ERR_NoPreviewPossible", page.Post("admin", "btPreviewHTML"));
        }

        [Fact]
        public void SendToTestSubscribersMailsThemAndTheEditorInBothFormats()
        {
            TestSite site = new TestSite();
            SPListItem type = site.Item("Newslettertype", 1);
            // There is one test subscriber of the type and one ordinary verified subscriber. A
            // test send must reach only the tester, plus the signed-in editor twice, once as plain
            // text and once as HTML: three mails in all. The newsletter stays unsent and the log
            // row names the type by title.
            site.Add("Subscriber", "Email", "tester@example.com", "TestSubscriber", true, "Key", "0123456789abcdef", site.Sending.SubscriptionLookupFieldID, TestSite.Lookups(type));
            site.Subscriber("vera@example.com", true, type);
            page.Get(TestSite.SendingPage, "admin");

            page.Post("admin", "btSendTestSubscriber");

            string[] mails = Mails.All();
            Assert.Equal(3, mails.Length);
            Assert.Contains("To: tester@example.com", mails[0]);
            Assert.Contains("To: admin@example.com", mails[1]);
            Assert.Contains("Content-Type: text/plain", mails[1]);
            Assert.Contains("To: admin@example.com", mails[2]);
            Assert.Contains("Content-Type: text/html", mails[2]);
            Assert.Null(site.Item("Newsletter", 1)["SentDate"]);
            Assert.Contains("LOG_CommandSendToTestSubscriber ", site.Log());
            Assert.Equal("FIELD_NewslettertypeTitle_DEFAULT1", site.Web.Lists["Log"].Items[0]["Newslettertype"]);
        }

        [Fact]
        public void SendToAllMailsTheVerifiedSubscribersOfItsTypesThatLackItAndReportsToTheEditor()
        {
            // Of the five subscribers, only vera gets the issue. The unverified one is skipped,
            // "othertype" lacks this type and the test subscriber is skipped. "had" already lists
            // the sample in its sendings. So WaitFor(2) expects vera's mail and the editor's
            // report from the sender address.
            TestSite site = new TestSite();
            SPListItem type = site.Item("Newslettertype", 1);
            SPListItem other = site.Type("Other");
            SPListItem sample = site.Item("Newsletter", 1);
            SPListItem vera = site.Subscriber("vera@example.com", true, other, type);
            site.Subscriber("unverified@example.com", false, type);
            site.Subscriber("othertype@example.com", true, other);
            site.Add("Subscriber", "Email", "tester@example.com", "Verified", true, "TestSubscriber", true, site.Sending.SubscriptionLookupFieldID, TestSite.Lookups(type));
            site.Add("Subscriber", "Email", "had@example.com", "Verified", true, site.Sending.SubscriptionLookupFieldID, TestSite.Lookups(type), site.Sending.SendingsLookupFieldID, sample.ID);
            page.Get(TestSite.SendingPage, "admin");

            page.Post("admin", "btSubmit");

            string[] mails = Mails.WaitFor(2);
            // The pause and recount make sure no third mail turns up later from the sending
            // thread.
            Thread.Sleep(300);
            Assert.Equal(2, Mails.All().Length);
            Assert.Contains("To: vera@example.com", mails[0]);
            Assert.Contains("To: admin@example.com", mails[1]);
            Assert.Contains("From: portal@example.com", mails[1]);
            Assert.NotNull(site.Item("Newsletter", 1)["SentDate"]);
            // After the send, vera's sendings lookup holds exactly the sample newsletter, which
            // keeps it out of a repeated send.
            Assert.Equal(new[] { sample.ID }, ((SPFieldLookupValueCollection)site.Item("Subscriber", vera.ID)[site.Sending.SendingsLookupFieldID]).Select(v => v.LookupId));
            Assert.Contains("LOG_NewsletterSent vera@example.com", site.Log());
        }

        [Fact]
        public void AnErrorOnTheSendingThreadShowsOnTheNextRenderOnce()
        {
            TestSite site = new TestSite();
            SPListItem type = site.Item("Newslettertype", 1);
            // A sender address with no domain makes the background send fail. The pause gives the
            // thread time to record the error before the next render.
            type["SenderEmail"] = "news";
            type.Update();
            page.Get(TestSite.SendingPage, "admin");

            page.Post("admin", "btSubmit");
            Thread.Sleep(2000);

            Assert.Contains("Error from Sending Thread: ERR_NotValidSenderEmail", page.Get(TestSite.SendingPage, "admin"));
            // The error is shown on one render only; the following Get must no longer carry it.
            Assert.DoesNotContain("Error from Sending Thread", page.Get(TestSite.SendingPage, "admin"));
        }

        [Fact]
        public void TheRefusedLicenceRunsTheTrialWithItsBannerAndItsCapOf25Subscribers()
        {
            TestSite site = new TestSite();
            // Twenty-five verified subscribers of the sample type fill the trial's limit. The page
            // shows the trial banner, the send is refused with its message, and after a pause no
            // mail has gone out.
            for (int i = 0; i < 25; i++)
            {
                site.Subscriber("s" + i + "@example.com", true, site.Item("Newslettertype", 1));
            }

            string html = page.Get(TestSite.SendingPage, "admin");
            Assert.Contains("Trial - Version 1.1.0.5", html);

            Assert.Contains("ERR_MaxNumberSubscriberReached", page.Post("admin", "btSubmit"));
            Thread.Sleep(1500);
            Assert.Empty(Mails.All());
        }

        [Fact]
        public void AboutVerbShowsTheVersion()
        {
            // The verb is read from a part created without a page; its click handler is a script
            // alert that carries the version text.
            WebPartVerb about = new SendingWebPart().Verbs.Cast<WebPartVerb>().Single(v => v.ID == "SendingWebPart_Info");

            Assert.Equal("About", about.Text);
            Assert.StartsWith("javascript:alert(\"", about.ClientClickHandler);
            Assert.Contains("Version 1.1.0.5", about.ClientClickHandler);
        }
    }
}
