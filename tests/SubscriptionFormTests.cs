/*
 * Tests how the subscription part renders its newsletter selection, for a visitor who is not
 * signed in (login null). Each test has its own TestSite and PartHost. It covers preselection
 * flags and tooltips on the checkboxes, the drop-down render mode, and the group picker that a
 * grouped type view adds.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Xunit;

namespace CybeTix.Newsletter.Tests
{
    /// The newsletter selection of the subscription form.
    public class SubscriptionFormTests
    {
        private readonly TestSite site = new TestSite();
        private readonly PartHost page = new PartHost();

        /// <summary>
        /// Cuts out the tag that opens right before a checkbox, the checkbox and the label with the
        /// given title, so attributes set on a wrapper, such as a tooltip, are included. The title
        /// is used as regex text and an unmatched title gives an empty string.
        /// </summary>
        private string Box(string html, string title)
        {
            return Regex.Match(html, "<[^<]*<input[^>]*>\\s*<label[^>]*>" + title + "</label>").Value;
        }

        [Fact]
        public void PreselectedTypesAreTickedForcedOnesLockedAndShortDescriptionsAreTooltips()
        {
            // "Chosen" is preselected but can still be changed. "Forced" is ticked and disabled,
            // and its short description becomes the tooltip. The sample type stays unticked.
            site.Add("Newslettertype", "Title", "Chosen", "SenderName", "A", "SenderEmail", "a@example.com", "Preselection", "PreselectionTrue");
            site.Add("Newslettertype", "Title", "Forced", "SenderName", "A", "SenderEmail", "a@example.com", "Preselection", "PreselectionForced", "ShortDescription", "Always sent");

            string html = page.Get(TestSite.SubscriptionPage, null);

            Assert.DoesNotContain("checked", Box(html, "FIELD_NewslettertypeTitle_DEFAULT1"));
            Assert.Contains("checked", Box(html, "Chosen"));
            Assert.DoesNotContain("disabled", Box(html, "Chosen"));
            Assert.Contains("checked", Box(html, "Forced"));
            Assert.Contains("disabled", Box(html, "Forced"));
            Assert.Contains("title=\"Always sent\"", Box(html, "Forced"));
        }

        [Fact]
        public void DropDownRenderModeOffersAMultipleSelectionList()
        {
            site.Configure<SubscriptionWebPart>(TestSite.SubscriptionPage, p => p.SelectionRenderMode = SelectionRenderMode.DropDown);

            string html = page.Get(TestSite.SubscriptionPage, null);

            // The two alternatives accept the multiple attribute before or after the control's
            // name.
            Assert.Matches("<select[^>]*multiple=\"multiple\"[^>]*SubscriptionWebPart\\$newsletterSelection|<select[^>]*SubscriptionWebPart\\$newsletterSelection[^>]*multiple=\"multiple\"", html);
        }

        [Fact]
        public void AGroupedTypeViewAddsAGroupPickerThatNarrowsTheSelection()
        {
            site.Add("Newslettertype", "Title", "Sales weekly", "SenderName", "Sales", "SenderEmail", "a@example.com");
            site.Add("Newslettertype", "Title", "Sales monthly", "SenderName", "Sales", "SenderEmail", "a@example.com");
            // Called before the view is edited; Single then requires exactly one
            // DEFAULT_SubscriptionView on the type list and throws otherwise.
            site.Manager.GetSubscriptionItems();
            site.EditContent(content => content.Descendants("View").Single(v => (string)v.Parent.Attribute("Name") == "Newslettertype" && (string)v.Attribute("Title") == "DEFAULT_SubscriptionView")
                .Element("Query").Add(XElement.Parse("<GroupBy><FieldRef Name=\"SenderName\"/></GroupBy>")));

            string html = page.Get(TestSite.SubscriptionPage, null);
            Assert.Contains("Sender name", html);
            Assert.Contains("<select name=\"SubscriptionWebPart$ddlGroup\"", html);
            Assert.Contains("<option value=\"0\">LI_AllGroups</option>", html);
            Assert.Contains("<option value=\"Sales\">Sales</option>", html);

            // Choosing the "Sales" group and posting narrows the boxes to the two types whose
            // sender name is Sales.
            html = page.Post(null, "btSubmit", "ddlGroup", "Sales");

            Assert.DoesNotContain("FIELD_NewslettertypeTitle_DEFAULT1</label>", html);
            Assert.Contains("Sales weekly</label>", html);
            Assert.Contains("Sales monthly</label>", html);
        }
    }
}
