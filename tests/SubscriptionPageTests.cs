/*
 * Tests the subscription part as visitors use it, with a fresh TestSite and PartHost for each
 * test. It covers subscribing with and without double opt-in, and the activation, edit and
 * unsubscribe links. It also covers change of address, signed-in and directory-address visitors,
 * input and configuration errors, and subscription logging. Links are followed with Get, with the
 * mode and key in the query string. Form posts reuse the previous page through PartHost.Post and
 * give field names without the part prefix. Results are checked in the Subscriber list, in the
 * mails and in the log.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;

namespace CybeTix.Newsletter.Tests
{
    /// The visitors' jobs on the subscription page, driven as the host drives the part.
    public class SubscriptionPageTests
    {
        private readonly TestSite site = new TestSite();
        private readonly PartHost page = new PartHost();

        private SPListItem Find(string email)
        {
            // SingleOrDefault gives null when the address has no entry and throws when it has
            // several, so a passing Find also proves entries were not duplicated.
            return site.Manager.GetSubscribersByEmail(email).Cast<SPListItem>().SingleOrDefault();
        }

        private static int[] Ids(object lookups)
        {
            // Turns a multi-value lookup into its item IDs in stored order; it fails if the value
            // is not a lookup collection.
            return ((SPFieldLookupValueCollection)lookups).Select(v => v.LookupId).ToArray();
        }

        [Fact]
        public void VisitorSubscribesWithDoubleOptInAndGetsTheActivationMail()
        {
            page.Get(TestSite.SubscriptionPage, null);
            // Ticking "newsletterSelection$0" with value "1" subscribes to the sample type. With
            // double opt-in on by default, the entry stays unverified, and the mail's activation
            // link carries the entry's Key.
            string html = page.Post(null, "btSubmit", "fldEmail", "vera@example.com", "fldTitle", "Vera", "newsletterSelection$0", "1");

            Assert.Contains("DEFAULT_SubscriptionSubmittedText", html);
            SPListItem subscriber = Find("vera@example.com");
            Assert.False((bool)subscriber["Verified"]);
            Assert.Equal("Vera", subscriber["Title"]);
            Assert.Equal(new[] { 1 }, Ids(subscriber[site.Sending.SubscriptionLookupFieldID]));
            string mail = Mails.To("vera@example.com");
            Assert.Contains("Confirm FIELD_NewslettertypeTitle_DEFAULT1: <a href=\"" + TestSite.SubscriptionPage + "?mode=activate&key=" + subscriber["Key"] + "\">", mail);
        }

        [Fact]
        public void WithoutDoubleOptInTheSubscriberIsVerifiedAndGetsTheLatestIssueOfEachSendOnSubscriptionType()
        {
            // With double opt-in off the visitor is verified at once. Of the types chosen, only
            // Weekly sends on subscription, so the single mail carries its latest sent issue. The
            // older and unsent issues and the sample type's issue are left out.
            site.Configure<SendingWebPart>(TestSite.SendingPage, p => p.ActivateDoubleOptIn = false);
            SPListItem type = site.Type("Weekly", sendOnSubscription: true);
            site.Newsletter("Older", type, DateTime.Now.AddDays(-10));
            site.Newsletter("Latest", type, DateTime.Now.AddDays(-1));
            site.Newsletter("Unsent", type);
            site.Newsletter("Sample sent", site.Item("Newslettertype", 1), DateTime.Now);

            page.Get(TestSite.SubscriptionPage, null);
            string html = page.Post(null, "btSubmit", "fldEmail", "vera@example.com", "newsletterSelection$0", "1", "newsletterSelection$1", type.ID.ToString());

            Assert.Contains("DEFAULT_SubscriptionFinishedText", html);
            Assert.True((bool)Find("vera@example.com")["Verified"]);
            string mail = Mails.All().Single();
            Assert.Contains("Subject: Latest subject", mail);
        }

        [Fact]
        public void ActivationLinkVerifiesFoldsTheOtherVerifiedEntriesAndSendsTheLatestIssue()
        {
            SPListItem weekly = site.Type("Weekly", sendOnSubscription: true);
            SPListItem latest = site.Newsletter("Latest", weekly, DateTime.Now);
            // An older verified entry and a pending one share an address. Activating the pending
            // one must fold both into the pending entry, which keeps its ID. The entry ends with
            // Weekly then type 1, and its sendings hold the latest Weekly issue that was just
            // mailed.
            SPListItem older = site.Subscriber("vera@example.com", true, site.Item("Newslettertype", 1));
            SPListItem pending = site.Subscriber("vera@example.com", false, weekly);

            string html = page.Get(TestSite.SubscriptionPage + "?mode=activate&key=" + pending["Key"], null);

            Assert.Contains("DEFAULT_SubscriptionFinishedText", html);
            SPListItem subscriber = Find("vera@example.com");
            Assert.Equal(pending.ID, subscriber.ID);
            Assert.True((bool)subscriber["Verified"]);
            Assert.Equal(new[] { weekly.ID, 1 }, Ids(subscriber[site.Sending.SubscriptionLookupFieldID]));
            Assert.Equal(new[] { latest.ID }, Ids(subscriber[site.Sending.SendingsLookupFieldID]));
            Assert.Contains("Subject: Latest subject", Mails.All().Single());
            // A key that none of these entries was given yields the invalid-URL text.
            Assert.Contains("DEFAULT_InvalidURLText", page.Get(TestSite.SubscriptionPage + "?mode=activate&key=0123456789abcdef", null));
        }

        [Fact]
        public void EditLinkShowsTheFormFilledInAndSavesTheChangesWithTheirLog()
        {
            SPListItem subscriber = site.Add("Subscriber", "Email", "vera@example.com", "Title", "Vera", "Format", "TEXT", "Verified", true, "Key", "0123456789abcdef",
                site.Sending.SubscriptionLookupFieldID, TestSite.Lookups(site.Item("Newslettertype", 1)));

            // The edit link fills the form: the title in its box, TEXT selected in the format
            // list, and the first type ticked (either attribute order is accepted).
            string html = page.Get(TestSite.SubscriptionPage + "?mode=edit&key=0123456789abcdef", null);
            Assert.Contains("DEFAULT_EditSubscriptionText", html);
            Assert.Contains("value=\"Vera\"", html);
            Assert.Contains("<option selected=\"selected\" value=\"TEXT\">", html);
            Assert.Matches("checked=\"checked\"[^>]*name=\"SubscriptionWebPart\\$newsletterSelection\\$0\"|name=\"SubscriptionWebPart\\$newsletterSelection\\$0\"[^>]*checked", html);

            // A null value drops the first checkbox from the post, which unticks it. Saving then
            // clears the subscriptions and logs the unsubscribe.
            html = page.Post(null, "btSubmit", "fldTitle", "Vera V.", "newsletterSelection$0", null);

            Assert.Contains("DEFAULT_EditSubscriptionSubmittedText", html);
            subscriber = site.Item("Subscriber", subscriber.ID);
            Assert.Equal("Vera V.", subscriber["Title"]);
            Assert.Empty(Ids(subscriber[site.Sending.SubscriptionLookupFieldID]));
            Assert.Contains("LOG_SubscriberUnsubscribed vera@example.com", site.Log());
        }

        [Fact]
        public void SignedInUserWithAVerifiedSubscriptionGetsTheEditForm()
        {
            // The entry is tied to site user 1 under the admin's address, so the signed-in admin
            // gets the edit form while an anonymous visitor gets the blank one.
            site.Add("Subscriber", "Email", "admin@example.com", "Verified", true, "Key", "0123456789abcdef", "SharepointUser", site.Web.SiteUsers.GetByID(1));

            Assert.Contains("DEFAULT_EditSubscriptionText", page.Get(TestSite.SubscriptionPage, "admin"));
            Assert.Contains("DEFAULT_SubscriptionText", page.Get(TestSite.SubscriptionPage, null));
        }

        [Fact]
        public void ChangeOfAddressWithDoubleOptInMovesTheSubscriptionWhenItsLinkIsUsed()
        {
            SPListItem sample = site.Item("Newsletter", 1);
            SPListItem old = site.Add("Subscriber", "Email", "vera@example.com", "Verified", true, "Key", "0123456789abcdef",
                site.Sending.SubscriptionLookupFieldID, TestSite.Lookups(site.Item("Newslettertype", 1)), site.Sending.SendingsLookupFieldID, 1);
            page.Get(TestSite.SubscriptionPage + "?mode=edit&key=0123456789abcdef", null);

            // With double opt-in, changing the address only mails a link to the new address that
            // carries the old key as prevkey. The old entry stays verified until the link is used.
            Assert.Contains("DEFAULT_ChangedEmailText", page.Post(null, "btSubmit", "fldEmail", "vera.new@example.com"));
            string link = Regex.Match(Mails.To("vera.new@example.com"), "href=\"([^\"]*)\"").Groups[1].Value;
            Assert.Contains("&prevkey=0123456789abcdef", link);
            Assert.True((bool)site.Item("Subscriber", old.ID)["Verified"]);

            // Following the link deletes the old entry and verifies one under the new address.
            // That entry carries over the subscriptions and sendings and logs the change.
            Assert.Contains("DEFAULT_ChangedEmailFinishedText", page.Get(link, null));

            Assert.Null(site.Item("Subscriber", old.ID));
            SPListItem moved = Find("vera.new@example.com");
            Assert.True((bool)moved["Verified"]);
            Assert.Equal(new[] { 1 }, Ids(moved[site.Sending.SubscriptionLookupFieldID]));
            Assert.Equal(new[] { sample.ID }, Ids(moved[site.Sending.SendingsLookupFieldID]));
            Assert.Contains("LOG_SubscriberEMailChanged vera.new@example.com", site.Log());
        }

        [Fact]
        public void ChangeOfAddressWithoutDoubleOptInIsSavedAtOnce()
        {
            // Without double opt-in the new address is stored on the same entry straight away and
            // no confirmation mail is sent.
            site.Configure<SendingWebPart>(TestSite.SendingPage, p => p.ActivateDoubleOptIn = false);
            SPListItem subscriber = site.Subscriber("vera@example.com", true, site.Item("Newslettertype", 1));
            page.Get(TestSite.SubscriptionPage + "?mode=edit&key=" + subscriber["Key"], null);

            Assert.Contains("DEFAULT_EditSubscriptionSubmittedText", page.Post(null, "btSubmit", "fldEmail", "vera.new@example.com"));

            Assert.Equal("vera.new@example.com", site.Item("Subscriber", subscriber.ID)["Email"]);
            Assert.Empty(Mails.All());
        }

        [Fact]
        public void UnsubscribeLinkRemovesThatTypeOnly()
        {
            SPListItem weekly = site.Type("Weekly");
            SPListItem subscriber = site.Subscriber("vera@example.com", true, site.Item("Newslettertype", 1), weekly);

            // The id in the link names the type to drop. Only type 1 goes and Weekly stays; a
            // made-up key yields the invalid-URL text.
            string html = page.Get(TestSite.SubscriptionPage + "?mode=unsubscribe&key=" + subscriber["Key"] + "&id=1", null);

            Assert.Contains("DEFAULT_UnsubscribeFinishedText", html);
            Assert.Equal(new[] { weekly.ID }, Ids(site.Item("Subscriber", subscriber.ID)[site.Sending.SubscriptionLookupFieldID]));
            Assert.Contains("DEFAULT_InvalidURLText", page.Get(TestSite.SubscriptionPage + "?mode=unsubscribe&key=0123456789abcdef&id=1", null));
        }

        [Fact]
        public void WrongInputShowsItsMessageAndStoresNothing()
        {
            // "subscribe" is no link mode, so the page shows the invalid-URL text.
            Assert.Contains("DEFAULT_InvalidURLText", page.Get(TestSite.SubscriptionPage + "?mode=subscribe", null));

            page.Get(TestSite.SubscriptionPage, null);
            // An empty address reports only the required-field message; a malformed one reports
            // the invalid-address message and shows the form again. Neither stores an entry nor
            // sends mail.
            string html = page.Post(null, "btSubmit", "fldEmail", "");
            Assert.Contains("ERR_RequiredFieldEmpty", html);
            Assert.DoesNotContain("ERR_NotValidEmail", html);
            html = page.Post(null, "btSubmit", "fldEmail", "vera@example");
            Assert.Contains("ERR_NotValidEmail", html);
            Assert.Contains("DEFAULT_SubscriptionText", html);

            Assert.Equal(0, site.Web.Lists["Subscriber"].ItemCount);
            Assert.Empty(Mails.All());
        }

        [Fact]
        public void ConfigurationErrorsShowInPlaceOfTheForm()
        {
            // Each setting is broken, checked and then restored before the next one, so only one
            // configuration error is present at a time.
            site.Configure<SendingWebPart>(TestSite.SendingPage, p => p.SubscriptionWebPartPageURL = "");
            Assert.Contains("ERR_NoLinkToSubscriptionWebPart", page.Get(TestSite.SubscriptionPage, null));
            site.Configure<SendingWebPart>(TestSite.SendingPage, p => p.SubscriptionWebPartPageURL = TestSite.SubscriptionPage);

            site.Configure<SubscriptionWebPart>(TestSite.SubscriptionPage, p => p.ConfirmationEmailSenderEmail = "confirm");
            Assert.Contains("ERR_NotValidConfirmationSenderEmail", page.Get(TestSite.SubscriptionPage, null));
            site.Configure<SubscriptionWebPart>(TestSite.SubscriptionPage, p => p.ConfirmationEmailSenderEmail = "confirm@example.com");

            // Pointing the sending-page link at the subscription page itself must be reported as a
            // missing link to the sending part.
            site.Configure<SubscriptionWebPart>(TestSite.SubscriptionPage, p => p.SendingWebPartPageURL = TestSite.SubscriptionPage);
            Assert.Contains("ERR_NoLinkToSendingWebPart", page.Get(TestSite.SubscriptionPage, null));
        }

        [Fact]
        public void DirectoryAddressesNeedASignedInUserWithAnAddressAndReplaceTheTypedOne()
        {
            // With directory addresses required, an anonymous visitor must sign in, and "bob" is
            // refused for lacking a directory address. The admin sees no address box, and the
            // stored entry gets the admin's address and is linked to the user as "1;#admin".
            site.Configure<SendingWebPart>(TestSite.SendingPage, p => p.UseADEmailExclusively = true);

            Assert.Contains("ERR_LoginRequired", page.Get(TestSite.SubscriptionPage, null));
            Assert.Contains("ERR_NotValidEmailInAD", page.Get(TestSite.SubscriptionPage, "bob"));

            string html = page.Get(TestSite.SubscriptionPage, "admin");
            Assert.DoesNotContain("fldEmail", html);
            page.Post("admin", "btSubmit", "newsletterSelection$0", "1");
            SPListItem subscriber = Find("admin@example.com");
            Assert.Equal("1;#admin", subscriber["SharepointUser"]);
        }

        [Fact]
        public void SubscriptionEventsAreLoggedOnlyWhileLoggingIsOn()
        {
            // With logging off, a subscription adds no log rows. Once it is on, two rows are
            // written in order, registered then subscribed, under the subscription category.
            site.Configure<SendingWebPart>(TestSite.SendingPage, p => p.LogSubscription = false);
            page.Get(TestSite.SubscriptionPage, null);
            page.Post(null, "btSubmit", "fldEmail", "vera@example.com", "newsletterSelection$0", "1");
            Assert.Empty(site.Log());

            site.Configure<SendingWebPart>(TestSite.SendingPage, p => p.LogSubscription = true);
            page.Get(TestSite.SubscriptionPage, null);
            page.Post(null, "btSubmit", "fldEmail", "anna@example.com", "newsletterSelection$0", "1");
            Assert.Equal(new[] { "LOG_SubscriberRegistered anna@example.com", "LOG_SubscriberSubscribed anna@example.com" }, site.Log());
            Assert.Equal("LoggingCategorySubscription", site.Web.Lists["Log"].Items[0]["Category"]);
        }
    }
}
