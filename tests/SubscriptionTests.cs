using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Xunit;

namespace CybeTix.Newsletter.Tests
{
    public class SubscriptionTests
    {
        [Fact]
        public void VisitorRegistersAndTheActivationLinkVerifies()
        {
            TestSite site = new TestSite();
            SPListItem type = site.Manager.GetSubscriptionItems()[0];

            SPListItem subscriber = site.Manager.RegisterSubscriber(null, "visitor@example.com", "127.0.0.1", TestSite.Form("visitor@example.com"), TestSite.Selection(type), false, false);
            site.Mailer.SendSubscriptionsMail(subscriber, "news@example.com", "News", "Please confirm", "Confirm [SubscriptionsList]: [ActivationLink]");

            string mail = Mails.All().Single();
            Assert.Contains("To: visitor@example.com", mail);
            string key = Regex.Match(mail, @"mode=activate&(amp;)?key=(\w+)").Groups[2].Value;
            Assert.False((bool)site.Manager.FindSubscriberByKey(key)["Verified"]);

            site.Manager.VerifySubscriber(site.Manager.FindSubscriberByKey(key), null, "127.0.0.1", false);

            Assert.Equal("visitor@example.com", site.Manager.FindVerifiedSubscriberByEmail("visitor@example.com")["Email"]);
        }
    }
}
