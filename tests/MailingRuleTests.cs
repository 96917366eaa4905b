using System;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls;
using CybeTix.Newsletter;
using Microsoft.SharePoint;
using Newsletter.Mailing;
using Xunit;

namespace CybeTix.Newsletter.Tests
{
    /// The rules that the mails, the links in them and the subscriptions rest on.
    public class MailingRuleTests
    {
        [Fact]
        public void NewsletterMailsFillPlaceholdersAndLinksPerFormatAndCarryTheAttachments()
        {
            TestSite site = new TestSite();
            SPListItem type = site.Type("Weekly");
            SPListItem newsletter = site.Add("Newsletter", "Title", "Issue", "Subject", "[Title] for [Salutation]", "BodyTEXT", "Dear [Salutation]\r\n",
                "BodyHTML", "<p>Dear [Salutation]</p><a href=\"/docs/a.pdf\">a</a><img src=\"/i.png\">", site.Sending.TypedeclarationLookupFieldID, type.ID);
            // The folder follows the Lists/<list>/Attachments/<ID>/ prefix of an item's
            // attachments, so note.txt is expected as an attachment in both mails.
            string attachments = Path.Combine(Path.GetDirectoryName(TestSite.ContentFile), "Lists", "Newsletter", "Attachments", newsletter.ID.ToString());
            Directory.CreateDirectory(attachments);
            File.WriteAllText(Path.Combine(attachments, "note.txt"), "attached");
            SPListItem text = site.Add("Subscriber", "Email", "text@example.com", "Salutation", "Mr.", "Format", "TEXT", "Key", "0123456789abcdef");
            SPListItem html = site.Add("Subscriber", "Email", "html@example.com", "Salutation", "Ms.", "Key", "fedcba9876543210");

            try
            {
                // The subscribers are read back from the list before sending. The finally removes
                // the attachment folder whether or not the send throws; the files are needed only
                // during the call.
                site.Sending.SendingInst.SendNewsletter(newsletter.ID, new[] { site.Item("Subscriber", text.ID), site.Item("Subscriber", html.ID) }, false, true);
            }
            finally
            {
                Directory.Delete(Path.Combine(Path.GetDirectoryName(TestSite.ContentFile), "Lists"), true);
            }

            string textMail = Mails.To("text@example.com");
            Assert.Contains("Subject: Weekly for Mr.", textMail);
            Assert.Contains("content-type: text/plain", textMail, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Dear Mr.\n\nEdit your subscription: " + TestSite.SubscriptionPage + "?mode=edit&key=0123456789abcdef - Unsubscribe: "
                + TestSite.SubscriptionPage + "?mode=unsubscribe&key=0123456789abcdef&id=" + type.ID, textMail);
            Assert.Contains("attached", textMail);
            string htmlMail = Mails.To("html@example.com");
            Assert.Contains("Subject: Weekly for Ms.", htmlMail);
            Assert.Contains("<p>Dear Ms.</p><a href=\"http://localhost/docs/a.pdf\">a</a><img src=\"http://localhost/i.png\"><br>Edit your subscription: <a href=\""
                + TestSite.SubscriptionPage + "?mode=edit&key=fedcba9876543210\">EditSubscription</a>", htmlMail);
            Assert.Contains("filename=note.txt", htmlMail.Replace("\"", ""));
            // The HTML subscriber, read again from the list, records exactly this newsletter in
            // its sendings lookup.
            Assert.Equal(new[] { newsletter.ID }, ((SPFieldLookupValueCollection)site.Item("Subscriber", html.ID)[site.Sending.SendingsLookupFieldID]).Select(v => v.LookupId));
        }

        /// <summary>
        /// With 24 subscribers the send goes ahead. The 25th makes it throw a plain Exception with
        /// the message ERR_MaxNumberSubscriberReached, so the limit is hit at 25.
        /// </summary>
        [Fact]
        public void TheTrialSendsWhileThereAreFewerThan25Subscribers()
        {
            TestSite site = new TestSite();
            for (int i = 0; i < 24; i++)
            {
                site.Subscriber("s" + i + "@example.com", true);
            }
            site.Sending.SendingInst.SendNewsletter(1, null, false, false);

            site.Subscriber("last@example.com", true);

            Exception refused = Assert.Throws<Exception>(() => site.Sending.SendingInst.SendNewsletter(1, null, false, false));
            Assert.Equal("ERR_MaxNumberSubscriberReached", refused.Message);
        }

        /// <summary>
        /// The subscriber has all three types and already has Had. Weekly therefore drops out as
        /// received, and Plain drops out because its type is not sent on subscription, leaving only
        /// Wanted.
        /// </summary>
        [Fact]
        public void LatestIssuesToSendLeaveOutWhatTheSubscriberHasAndTypesNotSentOnSubscription()
        {
            TestSite site = new TestSite();
            SPListItem weekly = site.Type("Weekly", sendOnSubscription: true);
            SPListItem monthly = site.Type("Monthly", sendOnSubscription: true);
            SPListItem plain = site.Type("Plain");
            SPListItem had = site.Newsletter("Had", weekly, DateTime.Now);
            SPListItem wanted = site.Newsletter("Wanted", monthly, DateTime.Now);
            site.Newsletter("Plain issue", plain, DateTime.Now);
            SPListItem subscriber = site.Add("Subscriber", "Email", "vera@example.com", site.Sending.SubscriptionLookupFieldID, TestSite.Lookups(weekly, monthly, plain),
                site.Sending.SendingsLookupFieldID, TestSite.Lookups(had));

            Assert.Equal(new[] { wanted.ID }, site.Manager.GetSendingSubscriptionsToSend(subscriber).Select(n => n.ID));
        }

        /// <summary>
        /// Mode names are trimmed but case-sensitive: " edit " is Edit, "Edit" is Undefined, and
        /// null gives Default. A trimmed 16-character key is returned, a 15-character one gives an
        /// empty string, and null gives null.
        /// </summary>
        [Fact]
        public void QueryParametersAreParsedStrictly()
        {
            Assert.Equal(ExecutionMode.Default, MailHelpers.ParseExecutionMode(null));
            Assert.Equal(ExecutionMode.Edit, MailHelpers.ParseExecutionMode(" edit "));
            Assert.Equal(ExecutionMode.Undefined, MailHelpers.ParseExecutionMode("Edit"));
            Assert.Equal(ExecutionMode.Activate, MailHelpers.ParseExecutionMode("activate"));
            Assert.Equal(ExecutionMode.Unsubscribe, MailHelpers.ParseExecutionMode("unsubscribe"));

            Assert.Null(MailHelpers.ValidateKey(null));
            Assert.Equal("0123456789abcdef", MailHelpers.ValidateKey(" 0123456789abcdef "));
            Assert.Equal(string.Empty, MailHelpers.ValidateKey("0123456789abcde"));
            Assert.Equal(MailHelpers.KeyLength, MailHelpers.CreateRandomKey().Length);
        }

        /// <summary>
        /// The ids come from the id;#value pairs, here 4, 5 and 6. Each further id wraps what is
        /// built so far: 4, then Or(4, 5), then Or(Or(4, 5), 6). No id gives an empty string.
        /// </summary>
        [Fact]
        public void LookupFilterNestsEachFurtherIdInAnOr()
        {
            string template = "<Eq><Value>{0}</Value></Eq>";

            Assert.Equal(string.Empty, MailHelpers.BuildLookupFilter(new SPFieldLookupValueCollection(), template));
            Assert.Equal("<Eq><Value>4</Value></Eq>", MailHelpers.BuildLookupFilter(new SPFieldLookupValueCollection("4;#A"), template));
            Assert.Equal("<Or><Or><Eq><Value>4</Value></Eq><Eq><Value>5</Value></Eq></Or><Eq><Value>6</Value></Eq></Or>",
                MailHelpers.BuildLookupFilter(new SPFieldLookupValueCollection("4;#A;#5;#B;#6;#C"), template));
        }

        /// <summary>
        /// The local part may mix case, dots, hyphens, digits and percent signs. A four-letter
        /// top-level domain (info) passes, while six letters (museum), none, or a space fail. Null
        /// gives false rather than throwing.
        /// </summary>
        [Fact]
        public void AnAddressNeedsATopLevelDomainOfTwoToFourLetters()
        {
            Assert.True(MailHelpers.IsValidEmail("Vera.V-1%x@Mail.Example.COM"));
            Assert.True(MailHelpers.IsValidEmail("vera@example.info"));
            Assert.False(MailHelpers.IsValidEmail("vera@example.museum"));
            Assert.False(MailHelpers.IsValidEmail("vera@example"));
            Assert.False(MailHelpers.IsValidEmail("vera example@example.com"));
            Assert.False(MailHelpers.IsValidEmail(null));
        }

        [Fact]
        public void LayoutRowsMergeRepeatedControlsAndIndexWidthsByColumn()
        {
            LayoutTable table = new LayoutTable(new[] { Unit.Pixel(10), Unit.Pixel(20), Unit.Pixel(30) });
            Label a = new Label(), b = new Label();
            table.SetAlignments(new[] { HorizontalAlign.Left, HorizontalAlign.Center, HorizontalAlign.Right });

            // The repeated control a merges into one cell that spans two columns, has no width and
            // takes column 1's alignment. b sits alone in column 3, so it gets 30px and Right.
            TableRow row = table.AddRow(a, a, b);
            TableRow next = table.AddRow(new Label(), new Label());

            Assert.Equal(2, row.Cells.Count);
            Assert.Equal(2, row.Cells[0].ColumnSpan);
            Assert.Equal(Unit.Empty, row.Cells[0].Width);
            Assert.Equal(HorizontalAlign.Left, row.Cells[0].HorizontalAlign);
            Assert.Equal(1, row.Cells[1].ColumnSpan);
            Assert.Equal(Unit.Pixel(30), row.Cells[1].Width);
            Assert.Equal(HorizontalAlign.Right, row.Cells[1].HorizontalAlign);
            Assert.Same(b, row.Cells[1].Controls[0]);
            // The second row expects NotSet, so the alignments set before the first row do not
            // carry over to it.
            Assert.Equal(HorizontalAlign.NotSet, next.Cells[0].HorizontalAlign);
        }
    }
}
