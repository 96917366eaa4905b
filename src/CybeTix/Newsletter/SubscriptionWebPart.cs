/*
 * Renders and handles a SharePoint newsletter subscription form whose list access and mail
 * settings come from a SendingWebPart on another page. OnInit finds that part. OnLoad checks the
 * configuration and, on a first request, acts on the mode, key, prevkey and id query values
 * (activate, change email, edit, unsubscribe), then stores the resulting Mode in ViewState.
 * CreateChildControls builds a header and a form from the subscriber view fields, OnPreRender sets
 * the header text and hides or disables parts by Mode, and the submit button registers or updates
 * the subscriber. Any exception becomes ErrorMessage, which later stages check first and
 * RenderContents shows instead of the form.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Newsletter.Mailing;

namespace CybeTix.Newsletter
{
    public partial class SubscriptionWebPart : NewsletterWebPart
    {
        private Button submitButton;
        private LayoutTable headerLayout;
        private LayoutTable formLayout;
        private Label headerLabel;
        /// <summary>
        /// Holds either a CheckBoxList or a multi-select ListBox, chosen in CreateFormTable from
        /// SelectionRenderMode; both expose Items, which the submit hands to the connector as the
        /// chosen newsletters.
        /// </summary>
        private ListControl newsletterSelection;
        private DropDownList groupDropDown;
        /// <summary>
        /// Set only when the subscription type view is grouped and stays null otherwise, which is
        /// why OnPreRender checks it before hiding the row.
        /// </summary>
        private TableRow groupRow;
        private string subscriptionText;
        private string subscriptionSubmittedText;
        private string subscriptionFinishedText;
        private string editSubscriptionText;
        private string editSubscriptionSubmittedText;
        private string changedEmailText;
        private string changedEmailFinishedText;
        private string unsubscribeFinishedText;
        private string invalidURLText;
        /// <summary>
        /// Nullable so an unset value can be told apart from a chosen one; the SelectionRenderMode
        /// getter turns unset into Checkbox.
        /// </summary>
        private SelectionRenderMode? selectionRenderMode;
        private string confirmationEmailSenderName;
        private string confirmationEmailSenderEmail;
        private string activationEmailSubject;
        private string activationEmailBodyText;
        private string changedEmailSubject;
        private string changedEmailBodyText;
        /// <summary>
        /// Created on first use by DataConnectorInst; OnUnload releases its elevated web.
        /// </summary>
        private SubscriberManager dataConnector;
        /// <summary>
        /// Created on first use by SendingInst from the sending part's settings.
        /// </summary>
        private NewsletterMailer sending;
        /// <summary>
        /// Maps a subscriber field's internal name to its input control; CreateFormTable fills it,
        /// and SubmitSubscription, DisableInputControls and the connector read it.
        /// </summary>
        private Hashtable controlLookup;
        /// <summary>
        /// Found by LoadSendingWebPart on the page named in SendingWebPartPageURL; it supplies the
        /// SMTP host, page links, version and the opt-in and directory-email switches.
        /// </summary>
        private SendingWebPart sendingWebPart;
        private Microsoft.SharePoint.SPWeb sendingWeb;

        /// <summary>
        /// Internal name of the field the subscription type view groups by; an empty value means no
        /// grouping, so no group drop-down is built.
        /// </summary>
        private string groupField = string.Empty;
        private string sendingWebPartPageUrl = string.Empty;

        [Category("Configuration"),
        WebBrowsable(true),
        WebDisplayName("Sending WebPart Page URL"),
        Personalizable(PersonalizationScope.Shared)]
        public string SendingWebPartPageURL
        {
            get
            {
                return sendingWebPartPageUrl;
            }
            set
            {
                if (System.Text.RegularExpressions.Regex.Match(value, @".*\.aspx") != null)
                {
                    sendingWebPartPageUrl = System.Text.RegularExpressions.Regex.Match(value, @".*\.aspx").ToString();
                }
                else
                {
                    value = string.Empty;
                }
            }
        }

        /// <summary>
        /// Not kept in ViewState: OnLoad looks the subscriber up again on every request, by URL key
        /// or by current user.
        /// </summary>
        private Microsoft.SharePoint.SPListItem subscriberListItem = null;

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Subscription Text"),
        WebDescription("Text that is displayed in Subscription form on top of input fields"),
        Personalizable(PersonalizationScope.Shared)]
        public string SubscriptionText
        {
            get
            {
                // An unset (null) text falls back to the localized default, which is then kept in
                // the field. An empty string set by an editor is kept as is and shows an empty
                // header. The other text properties below follow the same pattern.
                if (subscriptionText == null)
                {
                    subscriptionText = MailHelpers.GetResourceString("DEFAULT_SubscriptionText");
                }
                return subscriptionText;
            }
            set
            {
                subscriptionText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Subscription Submitted Text"),
        WebDescription("Text that is displayed after user submitts Subscription"),
        Personalizable(PersonalizationScope.Shared)]
        public string SubscriptionSubmittedText
        {
            get
            {
                if (subscriptionSubmittedText == null)
                {
                    // Shown by OnPreRender in Mode.SubscriptionSubmitted, the double opt-in case,
                    // where the form and button are hidden.
                    subscriptionSubmittedText = MailHelpers.GetResourceString("DEFAULT_SubscriptionSubmittedText");
                }
                return subscriptionSubmittedText;
            }
            set
            {
                subscriptionSubmittedText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Subscription Finished Text"),
        WebDescription("Text that is displayed in Subscription form when using confirming Link"),
        Personalizable(PersonalizationScope.Shared)]
        public string SubscriptionFinishedText
        {
            get
            {
                if (subscriptionFinishedText == null)
                {
                    // Shown after an activation link succeeds and after a subscription without
                    // double opt-in.
                    subscriptionFinishedText = MailHelpers.GetResourceString("DEFAULT_SubscriptionFinishedText");
                }
                return subscriptionFinishedText;
            }
            set
            {
                subscriptionFinishedText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Edit Subscription Text"),
        WebDescription("Text that is displayed when using Edit Subscription Link"),
        Personalizable(PersonalizationScope.Shared)]
        public string EditSubscriptionText
        {
            get
            {
                if (editSubscriptionText == null)
                {
                    editSubscriptionText = MailHelpers.GetResourceString("DEFAULT_EditSubscriptionText");
                }
                return editSubscriptionText;
            }
            set
            {
                editSubscriptionText = value;
            }
        }
        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Edit Subscription Submitted Text"),
        WebDescription("Text that is displayed when user has submitted his changes"),
        Personalizable(PersonalizationScope.Shared)]
        public string EditSubscriptionSubmittedText
        {
            get
            {
                if (editSubscriptionSubmittedText == null)
                {
                    editSubscriptionSubmittedText = MailHelpers.GetResourceString("DEFAULT_EditSubscriptionSubmittedText");
                }
                return editSubscriptionSubmittedText;
            }
            set
            {
                editSubscriptionSubmittedText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Changed Email Text"),
        WebDescription("Text that is displayed after user changed his email"),
        Personalizable(PersonalizationScope.Shared)]
        public string ChangedEmailText
        {
            get
            {
                if (changedEmailText == null)
                {
                    // Shown in Mode.EmailChangedSubmitted, after a changed address was registered
                    // and its confirmation mail was sent.
                    changedEmailText = MailHelpers.GetResourceString("DEFAULT_ChangedEmailText");
                }
                return changedEmailText;
            }
            set
            {
                changedEmailText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Changed Email Finished Text"),
        WebDescription("Text that is displayed in Subscription form after using link to confirm changed email"),
        Personalizable(PersonalizationScope.Shared)]
        public string ChangedEmailFinishedText
        {
            get
            {
                if (changedEmailFinishedText == null)
                {
                    changedEmailFinishedText = MailHelpers.GetResourceString("DEFAULT_ChangedEmailFinishedText");
                }
                return changedEmailFinishedText;
            }
            set
            {
                changedEmailFinishedText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Unsubscribe Finished Text"),
        WebDescription("Text that is displayed after user has unsubscribed to a newsletter"),
        Personalizable(PersonalizationScope.Shared)]
        public string UnsubscribeFinishedText
        {
            get
            {
                if (unsubscribeFinishedText == null)
                {
                    unsubscribeFinishedText = MailHelpers.GetResourceString("DEFAULT_UnsubscribeFinishedText");
                }
                return unsubscribeFinishedText;
            }
            set
            {
                unsubscribeFinishedText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Invalid URL Text"),
        WebDescription("Text that is displayed when activation, edit or unsubscribe URL is invalid"),
        Personalizable(PersonalizationScope.Shared)]
        public string InvalidURLText
        {
            get
            {
                if (invalidURLText == null)
                {
                    // Shown for both Mode.SubscriptionError and Mode.InvalidURL.
                    invalidURLText = MailHelpers.GetResourceString("DEFAULT_InvalidURLText");
                }
                return invalidURLText;
            }
            set
            {
                invalidURLText = value;
            }
        }

        [Category("Subscription Form"),
        WebBrowsable(true),
        WebDisplayName("Newsletter Selection Render Mode"),
        WebDescription("Choose whether newsletter selection should be rendered with checkboxes or multi selectable dropdown"),
        Personalizable(PersonalizationScope.Shared)]
        public SelectionRenderMode SelectionRenderMode
        {
            get
            {
                if (!selectionRenderMode.HasValue)
                {
                    // Checkbox is the default, and only in that mode are forced newsletters also
                    // disabled in FillNewsletterSelection.
                    selectionRenderMode = SelectionRenderMode.Checkbox;
                }
                return selectionRenderMode.Value;
            }
            set
            {
                selectionRenderMode = value;
            }
        }
        [Category("Subscription Email"),
        WebBrowsable(true),
        WebDisplayName("Sender Name"),
        WebDescription("Sendername in activation and user changed email mail"),
        Personalizable(PersonalizationScope.Shared)]
        public string ConfirmationEmailSenderName
        {
            get
            {
                // There is no default: OnLoad refuses to run unless ConfirmationEmailSenderEmail
                // is a valid address, while the sender name may stay null.
                return confirmationEmailSenderName;
            }
            set
            {
                confirmationEmailSenderName = value;
            }
        }
        [Category("Subscription Email"),
        WebBrowsable(true),
        WebDisplayName("Sender Email"),
        WebDescription("Senderemail in activation and user changed email mail"),
        Personalizable(PersonalizationScope.Shared)]
        public string ConfirmationEmailSenderEmail
        {
            get
            {
                return confirmationEmailSenderEmail;
            }
            set
            {
                confirmationEmailSenderEmail = value;
            }
        }

        [Category("Subscription Email"),
        WebBrowsable(true),
        WebDisplayName("Activation email subject"),
        WebDescription("Subject in activation email"),
        Personalizable(PersonalizationScope.Shared)]
        public string ActivationEmailSubject
        {
            get
            {
                if (activationEmailSubject == null)
                {
                    // Used with ActivationEmailBodyText by SendSubscriptionsMail when a new
                    // subscription needs double opt-in confirmation.
                    activationEmailSubject = MailHelpers.GetResourceString("DEFAULT_ActivationEmailSubject");
                }
                return activationEmailSubject;
            }
            set
            {
                activationEmailSubject = value;
            }
        }
        [Category("Subscription Email"),
        WebBrowsable(true),
        WebDisplayName("Activation email bodytext"),
        WebDescription("Bodytext in activation email"),
        Personalizable(PersonalizationScope.Shared)]
        public string ActivationEmailBodyText
        {
            get
            {
                if (activationEmailBodyText == null)
                {
                    activationEmailBodyText = MailHelpers.GetResourceString("DEFAULT_ActivationEmailBodyText");
                }
                return activationEmailBodyText;
            }
            set
            {
                activationEmailBodyText = value;
            }
        }
        [Category("Subscription Email"),
        WebBrowsable(true),
        WebDisplayName("User Changed Email Subject"),
        WebDescription("Subject of activation email when user changed his email address"),
        Personalizable(PersonalizationScope.Shared)]
        public string ChangedEmailSubject
        {
            get
            {
                if (changedEmailSubject == null)
                {
                    // Used with ChangedEmailBodyText by SendActivationMail when an existing
                    // subscriber enters a new address under double opt-in.
                    changedEmailSubject = MailHelpers.GetResourceString("DEFAULT_ChangedEmailSubject");
                }
                return changedEmailSubject;
            }
            set
            {
                changedEmailSubject = value;
            }
        }
        [Category("Subscription Email"),
        WebBrowsable(true),
        WebDisplayName("User Changed Email Bodytext"),
        WebDescription("Bodytext of activation email when user changed his email address"),
        Personalizable(PersonalizationScope.Shared)]
        public string ChangedEmailBodyText
        {
            get
            {
                if (changedEmailBodyText == null)
                {
                    changedEmailBodyText = MailHelpers.GetResourceString("DEFAULT_ChangedEmailBodyText");
                }
                return changedEmailBodyText;
            }
            set
            {
                changedEmailBodyText = value;
            }
        }

        internal SubscriberManager DataConnectorInst 
        {
            get
            {
                // The connector needs both the sending web and the sending part, so they are
                // loaded here if OnInit did not get them. A failed load throws out of the getter.
                if (dataConnector == null)
                {
                    if (SendingWebPartWeb == null || SendingWebPart == null)
                    {
                        LoadSendingWebPart();
                    }
                    dataConnector = new SubscriberManager(SendingWebPartWeb, SendingWebPart);
                }
                return dataConnector;
            }
        }

        internal NewsletterMailer SendingInst 
        {
            get
            {
                if (sending == null)
                {
                    // Reads SendingWebPart's settings directly, so the sending part must already
                    // be loaded; SPWeb is the current web, while the connector works on the
                    // sending web.
                    sending = new NewsletterMailer(SPWeb, DataConnectorInst, SendingWebPart.SmtpHostname, SendingWebPart.SubscriptionWebPartPageURL, SendingWebPart.Version, SendingWebPart.InternalLinkBaseURL);
                }
                return sending;
            }
        }
        protected Hashtable ControlLookup
        {
            get
            {
                // Created on demand for callers that go through the property; SubmitSubscription
                // and DisableInputControls read the backing field, which is only filled once
                // CreateFormTable has run.
                if (controlLookup == null)
                {
                    controlLookup = new Hashtable();
                }
                return controlLookup;
            }
        }
        /// <summary>
        /// The form's state, kept in ViewState by SiteMode. OnLoad sets it from the URL on the
        /// first request, SubmitSubscription moves it on after a submit, and OnPreRender picks the
        /// header text and visible controls from it.
        /// </summary>
        internal enum Mode
        {
            Subscription,
            SubscriptionSubmitted,
            SubscriptionFinished,
            EditSubscription,
            EditSubscriptionSubmitted,
            EmailChangedSubmitted,
            EmailChangedFinished,
            UnsubscribeFinished,
            SubscriptionError,
            InvalidURL
        }

        /// <summary>
        /// All lists every newsletter, Group limits the list to the group picked in the drop-down,
        /// and Selected keeps only the subscriber's own subscriptions.
        /// </summary>
        internal enum DisplayedItems
        {
            All,
            Group,
            Selected
        }

        protected SendingWebPart SendingWebPart
        {
            get
            {
                return sendingWebPart;
            }
        }

        protected Microsoft.SharePoint.SPWeb SendingWebPartWeb
        {
            get
            {
                return sendingWeb;
            }
        }

        protected string SmtpHostname
        {
            get
            {
                // Like the properties around it, this dereferences SendingWebPart and throws when
                // the sending part was not found.
                return SendingWebPart.SmtpHostname;
            }
        }

        protected bool LogSubscription
        {
            get
            {
                return SendingWebPart.LogSubscription;
            }
        }

        internal Mode SiteMode
        {
            get
            {
                // A first request with no mode from the URL starts in Mode.Subscription. The value
                // survives postbacks, so the submit knows whether it is registering or editing.
                if (ViewState["SiteMode"] == null)
                {
                    ViewState["SiteMode"] = Mode.Subscription;
                }
                return (Mode)ViewState["SiteMode"];
            }
            set
            {
                ViewState["SiteMode"] = value;
            }
        }

        protected string PreviousEmail
        {
            get
            {
                // Holds the subscriber's formatted email from the first request, so a later submit
                // can tell whether the address was changed. Missing reads as empty.
                if (ViewState["PreviousEmail"] != null)
                {
                    return (string)ViewState["PreviousEmail"];
                }
                else return string.Empty;
            }
            set
            {
                ViewState["PreviousEmail"] = value;
            }
        }
        protected string PreviousKey
        {
            get
            {
                if (ViewState["PreviousKey"] != null)
                {
                    return (string)ViewState["PreviousKey"];
                }
                else return string.Empty;
            }
            set
            {
                ViewState["PreviousKey"] = value;
            }
        }
        protected string Key
        {
            get
            {
                // Missing ViewState values read as empty rather than null.
                if (ViewState["Key"] != null)
                {
                    return (string)ViewState["Key"];
                }
                else return string.Empty;
            }
            set
            {
                ViewState["Key"] = value;
            }
        }
        protected Microsoft.SharePoint.SPListItem SubscriberListItem
        {
            get
            {
                return subscriberListItem;
            }
            set
            {
                subscriberListItem = value;
            }
        }

        protected override void OnInit(EventArgs e)
        {
            // A missing or unreachable sending part is caught here and turned into ErrorMessage,
            // which OnLoad, CreateChildControls, OnPreRender and RenderContents all check first.
            base.OnInit(e);
            try
            {
                LoadSendingWebPart();
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
        protected override void OnLoad(EventArgs e)
        {
            // Skips all work when OnInit already failed, so nothing runs against a null sending
            // part.
            if (ErrorMessage != string.Empty)
            {
                return;
            }
            try
            {
                // The checks come before base.OnLoad and the URL handling, so a page without a
                // subscription page link or a valid sender address shows only the error.
                if (SendingWebPart.SubscriptionWebPartPageURL == null || SendingWebPart.SubscriptionWebPartPageURL == string.Empty)
                {
                    throw new Exception(MailHelpers.GetResourceString("ERR_NoLinkToSubscriptionWebPart"));
                }
                if (!MailHelpers.IsValidEmail(ConfirmationEmailSenderEmail))
                {
                    throw new Exception(MailHelpers.GetResourceString("ERR_NotValidConfirmationSenderEmail"));
                }
                base.OnLoad(e);
                // A key that fails validation comes back as null; both null and empty are treated
                // as "no key" in the postback branch below.
                string keyFromURL = MailHelpers.ValidateKey(Page.Request["key"]);
                // When only directory addresses are used, anonymous visitors and users without a
                // valid email address are stopped with an error before any subscriber lookup.
                if (SendingWebPart.UseADEmailExclusively)
                {
                    if (SPWeb.CurrentUser == null)
                    {
                        throw new Exception(MailHelpers.GetResourceString("ERR_LoginRequired"));
                    }
                    else
                    {
                        if (!MailHelpers.IsValidEmail(SPWeb.CurrentUser.Email))
                        {
                            throw new Exception(MailHelpers.GetResourceString("ERR_NotValidEmailInAD"));
                        }
                    }
                }
                // The URL actions run only on the first request. Postbacks from the form or the
                // group drop-down must not activate or unsubscribe again.
                if (!Page.IsPostBack)
                {
                    string prevKeyFromURL = MailHelpers.ValidateKey(Page.Request["prevkey"]);
                    ExecutionMode mode = MailHelpers.ParseExecutionMode(Page.Request["mode"]);
                    int id;
                    // When id is missing or not a number, TryParse leaves it at 0.
                    int.TryParse(Page.Request["id"], out id);
                    switch (mode)
                    {
                        case ExecutionMode.Activate:
                            IList<SPListItem> newslettersToSend;
                            IList<SPListItem> recipients;
                            // Without prevkey the link confirms a new subscription; with prevkey
                            // it confirms a changed address, old key in prevkey and new key in
                            // key.
                            if (prevKeyFromURL == null)
                            {
                                SubscriberListItem = DataConnectorInst.FindSubscriberByKey(keyFromURL);
                                if (SubscriberListItem != null)
                                {
                                    // The subscriber is verified with the current user and client
                                    // address, then gets each newsletter the connector returns for
                                    // them, sent to this single recipient.
                                    DataConnectorInst.VerifySubscriber(SubscriberListItem, SPWeb.CurrentUser, Page.Request.UserHostAddress, false);
                                    SiteMode = Mode.SubscriptionFinished;
                                    newslettersToSend = DataConnectorInst.GetSendingSubscriptionsToSend(SubscriberListItem);
                                    recipients = new List<SPListItem>();
                                    recipients.Add(SubscriberListItem);
                                    foreach (SPListItem newsletter in newslettersToSend)
                                    {
                                        SendingInst.SendNewsletter(newsletter.ID, recipients, false, false);
                                    }
                                }
                                else
                                {
                                    SiteMode = Mode.SubscriptionError;
                                }
                            }
                            else
                            {
                                // ChangeSubscriberEmail returns null when the pair of keys does
                                // not resolve, which leads to the error text.
                                SubscriberListItem = DataConnectorInst.ChangeSubscriberEmail(prevKeyFromURL, keyFromURL, SPWeb.CurrentUser, Page.Request.UserHostAddress);
                                if (SubscriberListItem != null)
                                {
                                    SiteMode = Mode.EmailChangedFinished;
                                    newslettersToSend = DataConnectorInst.GetSendingSubscriptionsToSend(SubscriberListItem);
                                    recipients = new List<SPListItem>();
                                    recipients.Add(SubscriberListItem);
                                    foreach (SPListItem newsletter in newslettersToSend)
                                    {
                                        SendingInst.SendNewsletter(newsletter.ID, recipients, false, false);
                                    }
                                }
                                else
                                {
                                    SiteMode = Mode.SubscriptionError;
                                }
                            }
                            break;
                        case ExecutionMode.Edit:
                            // An edit link must carry a key that finds a subscriber; otherwise the
                            // page shows the invalid-URL text.
                            SubscriberListItem = DataConnectorInst.FindSubscriberByKey(keyFromURL);
                            if (SubscriberListItem != null)
                            {
                                SiteMode = Mode.EditSubscription;
                            }
                            else
                            {
                                SiteMode = Mode.SubscriptionError;
                            }
                            break;
                        case ExecutionMode.Unsubscribe:
                            // The id from the query names the subscription to remove; a missing id
                            // arrives as 0.
                            SubscriberListItem = DataConnectorInst.RemoveSubscriptionOfSubscriber(keyFromURL, id);
                            if (SubscriberListItem != null)
                            {
                                SiteMode = Mode.UnsubscribeFinished;
                            }
                            else
                            {
                                SiteMode = Mode.SubscriptionError;
                            }
                            break;
                        case ExecutionMode.Default:
                            // With no mode in the URL, a signed-in user who is already a verified
                            // subscriber gets the edit form; everyone else stays in the default
                            // Subscription mode.
                            SubscriberListItem = DataConnectorInst.FindVerifiedSubscriberByUser(SPWeb.CurrentUser);
                            if (SubscriberListItem != null)
                            {
                                SiteMode = Mode.EditSubscription;
                            }
                            break;
                        case ExecutionMode.Undefined:
                            // Undefined comes from a mode value that could not be parsed.
                            SiteMode = Mode.InvalidURL;
                            break;
                    }
                    if (!Page.IsPostBack && SubscriberListItem != null)
                    {
                        // Saved for SubmitSubscription, which compares it with the submitted
                        // address to decide between a plain update and an email change.
                        PreviousEmail = SubscriberListItem.GetFormattedValue("Email");
                    }
                }
                else
                {
                    // On postback the subscriber is found again, since SubscriberListItem does not
                    // survive the round trip: by the URL key when present, otherwise by the
                    // signed-in user.
                    if (keyFromURL != null && keyFromURL != string.Empty)
                    {
                        SubscriberListItem = DataConnectorInst.FindSubscriberByKey(keyFromURL);
                    }
                    else
                    {
                        SubscriberListItem = DataConnectorInst.FindVerifiedSubscriberByUser(SPWeb.CurrentUser);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
        protected override void CreateChildControls()
        {
            // Without this early return the form builder would run against a null sending part.
            if (ErrorMessage != string.Empty)
            {
                return;
            }
            try
            {
                base.CreateChildControls();
                // The form is built first because CreateFormTable needs DataConnectorInst and the
                // subscriber. Render order is set in RenderContents, not by this add order.
                formLayout = CreateFormTable();
                Controls.Add(formLayout);

                headerLayout = CreateHeaderTable();
                Controls.Add(headerLayout);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // ErrorMessage may have been set by CreateChildControls, in which case headerLabel and
            // formLayout do not exist and must not be touched.
            if (ErrorMessage != string.Empty)
            {
                return;
            }
            switch (SiteMode)
            {
                case Mode.Subscription:
                    // Subscription and the edit modes keep the form fully usable and only change
                    // the header text.
                    headerLabel.Text = SubscriptionText;
                    break;
                case Mode.SubscriptionSubmitted:
                    // Hides the form and button, so the visitor can act only through the emailed
                    // link.
                    headerLabel.Text = SubscriptionSubmittedText;
                    formLayout.Visible = false;
                    submitButton.Visible = false;
                    break;
                case Mode.EmailChangedSubmitted:
                    headerLabel.Text = ChangedEmailText;
                    formLayout.Visible = false;
                    submitButton.Visible = false;
                    break;
                // After activation the form is read-only. With a group row, the list is refilled
                // to show only the subscriber's own newsletters, and the group picker is hidden.
                case Mode.SubscriptionFinished:
                    headerLabel.Text = SubscriptionFinishedText;
                    DisableInputControls();
                    newsletterSelection.Enabled = false;
                    if (groupRow != null)
                    {
                        FillNewsletterSelection(DisplayedItems.Selected, false);
                        groupRow.Visible = false;
                    }
                    submitButton.Visible = false;
                    break;
                case Mode.EditSubscription:
                    headerLabel.Text = EditSubscriptionText;
                    break;
                case Mode.EditSubscriptionSubmitted:
                    headerLabel.Text = EditSubscriptionSubmittedText;
                    break;
                case Mode.EmailChangedFinished:
                    headerLabel.Text = ChangedEmailFinishedText;
                    break;
                case Mode.UnsubscribeFinished:
                    headerLabel.Text = UnsubscribeFinishedText;
                    break;
                case Mode.SubscriptionError:
                case Mode.InvalidURL:
                    // Both failure modes share one message.
                    headerLabel.Text = InvalidURLText;
                    break;
                default:
                    break;
            }
        }
        protected override void RenderContents(HtmlTextWriter writer)
        {
            // Errors are shown as an "ms-error" span in place of the form, so a half-built control
            // tree is never rendered.
            if (ErrorMessage != string.Empty)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Class, "ms-error");
                writer.RenderBeginTag(HtmlTextWriterTag.Span);
                writer.Write(ErrorMessage);
                writer.RenderEndTag();
                return;
            }
            // Renders header then form explicitly, which puts the header on top although it was
            // added to Controls second.
            headerLayout.RenderControl(writer);
            formLayout.RenderControl(writer);
        }

        protected void SubmitSubscription(object sender, EventArgs e)
        {
            try
            {
                string email;
                // Reads the backing field directly, so it relies on CreateFormTable having filled
                // it. The Email box is absent when directory addresses are used exclusively.
                TextBox tb_Email = (TextBox)controlLookup["Email"];
                if (tb_Email != null)
                {
                    email = tb_Email.Text;
                }
                else if (SPWeb.CurrentUser != null)
                {
                    // Without an Email box the address comes from the signed-in user, and for
                    // anonymous visitors from the connector's default address.
                    email = SPWeb.CurrentUser.Email;
                }
                else
                {
                    email = DataConnectorInst.GetDefaultEmail();
                }

                // Failing validators or an invalid address end the submit quietly; the validators
                // in the form show their own messages.
                if (!Page.IsValid || !MailHelpers.IsValidEmail(email))
                {
                    return;
                }
                // In directory-only mode the user's own address always replaces whatever was
                // submitted, so no other address can be registered.
                if (SendingWebPart.UseADEmailExclusively)
                {
                    if (SPWeb.CurrentUser != null)
                    {
                        if (MailHelpers.IsValidEmail(SPWeb.CurrentUser.Email))
                        {
                            email = SPWeb.CurrentUser.Email;
                        }
                        else
                        {
                            throw new Exception(MailHelpers.GetResourceString("ERR_NotValidEmailInAD"));
                        }
                    }
                    else
                    {
                        throw new Exception(MailHelpers.GetResourceString("ERR_LoginRequired"));
                    }
                }
                IList<SPListItem> newslettersToSend;
                IList<SPListItem> recipients;
                // In Subscription mode a new subscriber is registered; any other mode edits the
                // subscriber OnLoad found, and with none found the submit does nothing.
                if (SiteMode == Mode.Subscription)
                {
                    if (SendingWebPart.ActivateDoubleOptIn)
                    {
                        // Double opt-in registers with false where the branch below passes true
                        // and sends the confirmation mail. Newsletters go out only when the link
                        // brings the visitor back in Activate mode.
                        SubscriberListItem = DataConnectorInst.RegisterSubscriber(SPWeb.CurrentUser, email, Page.Request.UserHostAddress, controlLookup, newsletterSelection.Items, false, false);
                        SendingInst.SendSubscriptionsMail(SubscriberListItem, ConfirmationEmailSenderEmail, ConfirmationEmailSenderName, ActivationEmailSubject, ActivationEmailBodyText);
                        SiteMode = Mode.SubscriptionSubmitted;
                    }
                    else
                    {
                        // Without double opt-in the subscriber is registered with true and
                        // immediately gets each newsletter the connector returns for them.
                        SubscriberListItem = DataConnectorInst.RegisterSubscriber(SPWeb.CurrentUser, email, Page.Request.UserHostAddress, controlLookup, newsletterSelection.Items, true, false);
                        SiteMode = Mode.SubscriptionFinished;
                        newslettersToSend = DataConnectorInst.GetSendingSubscriptionsToSend(SubscriberListItem);
                        recipients = new List<SPListItem>();
                        recipients.Add(SubscriberListItem);
                        foreach (SPListItem newsletter in newslettersToSend)
                        {
                            SendingInst.SendNewsletter(newsletter.ID, recipients, false, false);
                        }
                    }
                }
                else if (SubscriberListItem != null)
                {
                    // A changed address is handled apart from a plain edit, since it may need a
                    // fresh confirmation.
                    if (PreviousEmail != email)
                    {
                        if (SendingWebPart.ActivateDoubleOptIn)
                        {
                            // Registers an item for the new address, passing true as the last
                            // argument, and mails it with the current subscriber's key. OnLoad's
                            // Activate branch handles a link that carries both prevkey and key.
                            SPListItem newAddressSubscriber = DataConnectorInst.RegisterSubscriber(SPWeb.CurrentUser, email, Page.Request.UserHostAddress, controlLookup, newsletterSelection.Items, false, true);

                            SendingInst.SendActivationMail(newAddressSubscriber, SubscriberListItem["Key"].ToString(), ConfirmationEmailSenderEmail, ConfirmationEmailSenderName, ChangedEmailSubject, ChangedEmailBodyText);
                            SiteMode = Mode.EmailChangedSubmitted;
                        }
                        else
                        {
                            // Without double opt-in the change is written straight to the existing
                            // item, with true as the last argument to mark the address change, and
                            // newsletters are sent right away.
                            SubscriberListItem = DataConnectorInst.UpdateSubscriberFromForm(SubscriberListItem, SPWeb.CurrentUser, email, Page.Request.UserHostAddress, controlLookup, newsletterSelection.Items, true);
                            SiteMode = Mode.EditSubscriptionSubmitted;
                            newslettersToSend = DataConnectorInst.GetSendingSubscriptionsToSend(SubscriberListItem);
                            recipients = new List<SPListItem>();
                            recipients.Add(SubscriberListItem);
                            foreach (SPListItem newsletter in newslettersToSend)
                            {
                                SendingInst.SendNewsletter(newsletter.ID, recipients, false, false);
                            }
                        }
                    }
                    else
                    {
                        // Same address: the form values and selection are written with false as
                        // the last argument, then the connector's newsletters for the subscriber
                        // are sent.
                        SubscriberListItem = DataConnectorInst.UpdateSubscriberFromForm(SubscriberListItem, SPWeb.CurrentUser, email, Page.Request.UserHostAddress, controlLookup, newsletterSelection.Items, false);
                        SiteMode = Mode.EditSubscriptionSubmitted;
                        newslettersToSend = DataConnectorInst.GetSendingSubscriptionsToSend(SubscriberListItem);
                        recipients = new List<SPListItem>();
                        recipients.Add(SubscriberListItem);
                        foreach (SPListItem newsletter in newslettersToSend)
                        {
                            SendingInst.SendNewsletter(newsletter.ID, recipients, false, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }

        protected void OnGroupChanged(object sender, EventArgs e)
        {
            // Defaults are preselected only for new subscribers, so editing keeps the subscriber's
            // own choices plus forced ones.
            bool preselection = (SiteMode == Mode.Subscription);
            FillNewsletterSelection(DisplayedItems.Group, preselection);
        }

        private void DisableInputControls()
        {
            // Only text boxes and drop-downs are disabled; the newsletter selection is disabled
            // separately by OnPreRender.
            foreach (DictionaryEntry pair in controlLookup)
            {
                if (pair.Value is TextBox)
                {
                    ((TextBox)pair.Value).Enabled = false;
                }
                else if (pair.Value is DropDownList)
                {
                    ((DropDownList)pair.Value).Enabled = false;
                }
            }
        }

        private LayoutTable CreateHeaderTable()
        {
            // Three columns: 1% spacer, 98% for the bold header label, 1% spacer.
            Unit[] percent = { Unit.Percentage(1.0),
                                Unit.Percentage(98.0),
                                Unit.Percentage(1.0) };
            LayoutTable headerTable = new LayoutTable(percent);

            headerLabel = new Label();
            headerLabel.ID = "lbHeaderText";
            headerLabel.Style.Add(HtmlTextWriterStyle.FontWeight, "bold");
            
            System.Web.UI.WebControls.TableRow tr_Header = headerTable.AddRow(
                new Control[]
                {
                    new TextLabel("&nbsp;"),
                    headerLabel, 
                    new TextLabel("&nbsp;")
                });
            // A fixed 30 pixel row keeps the header's space even when its text is empty.
            tr_Header.Height = Unit.Pixel(30);

            return headerTable;
        }

        /// <summary>
        /// Builds the form: a row per field of the subscriber subscription view, the group picker
        /// when the type view is grouped, the newsletter selection and the submit button. Each input
        /// goes into ControlLookup under its field's internal name, where the submit and the
        /// connector read it back. On the first request the inputs show the subscriber's values.
        /// </summary>
        private LayoutTable CreateFormTable()
        {
            // Four columns: spacer, field title at 30%, input at 68%, spacer.
            Unit[] percent = { Unit.Percentage(1.0),
                                Unit.Percentage(30.0),
                                Unit.Percentage(68.0),
                                Unit.Percentage(1.0) };
            LayoutTable formTable = new LayoutTable(percent);
            // Read before the field loop, because the group drop-down below depends on it.
            groupField = DataConnectorInst.GetGroupByField();

            foreach (SPField field in DataConnectorInst.GetSubscriberViewFields())
            {
                // Verified and Key are kept by the connector; with directory addresses the submit
                // takes the user's address, so no Email box is offered.
                if (SubscriberManager.IsKeyField(field) ||
                    (field.InternalName == SubscriberManager.EmailColumn && SendingWebPart.UseADEmailExclusively))
                {
                    continue;
                }
                // On postback the inputs start empty and get the posted values from ViewState and
                // postback data instead of the stored item.
                string value = string.Empty;
                if (!Page.IsPostBack && SubscriberListItem != null)
                {
                    value = MailHelpers.GetFieldValueSafe(field, SubscriberListItem);
                }
                WebControl input;
                if (field is SPFieldChoice)
                {
                    DropDownList dropDown = new DropDownList();
                    foreach (string choice in ((SPFieldChoice)field).Choices)
                    {
                        // Each choice is listed with its text as value, and the stored value
                        // preselects it. For example, a stored "Mr" selects the "Mr" entry.
                        dropDown.Items.Add(new ListItem(choice, choice, true) { Selected = choice == value });
                    }
                    input = dropDown;
                }
                else
                {
                    input = new TextBox() { Text = value };
                }
                // For a field named "FirstName" the control ID is "fldFirstName" and the lookup
                // key is "FirstName"; the validators point at the ID.
                input.ID = "fld" + field.InternalName;
                ControlLookup[field.InternalName] = input;

                ControlCell inputCell = new ControlCell(input);
                // A required field gets a validator whose message names the field's title.
                if (field.Required)
                {
                    RequiredFieldValidator required = new RequiredFieldValidator();
                    required.ControlToValidate = input.ID;
                    required.Display = ValidatorDisplay.Dynamic;
                    required.CssClass = "ms-error";
                    required.ErrorMessage = string.Format(MailHelpers.GetResourceString("ERR_RequiredFieldEmpty"), field.Title);
                    inputCell.Controls.Add(required);
                }
                if (field.InternalName == SubscriberManager.EmailColumn)
                {
                    // The pattern of MailHelpers.IsValidEmail, with both letter cases spelled out
                    // because the validator matches case-sensitively.
                    RegularExpressionValidator address = new RegularExpressionValidator();
                    address.ControlToValidate = input.ID;
                    address.Display = ValidatorDisplay.Dynamic;
                    address.CssClass = "ms-error";
                    address.ValidationExpression = @"^[A-Za-z0-9._%-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,4}$";
                    address.ErrorMessage = MailHelpers.GetResourceString("ERR_NotValidEmail");
                    inputCell.Controls.Add(address);
                }
                // Each field row is spacer, title, the input cell with its validators, and spacer,
                // matching the four column widths.
                TableRow tr_Field = formTable.AddRow(new TextLabel("&nbsp;"), new TextLabel(field.Title));
                tr_Field.Controls.Add(inputCell);
                tr_Field.Controls.Add(new ControlCell(new TextLabel("&nbsp;")));
            }

            if (groupField != string.Empty)
            {
                groupDropDown = new DropDownList();
                groupDropDown.ID = "ddlGroup";
                // AutoPostBack posts right after a change, and OnGroupChanged refills the
                // newsletter list for the picked group.
                groupDropDown.AutoPostBack = true;
                // The entry with value "0" stands for all groups. FillNewsletterSelection checks
                // for that value to list everything, with the group shown before each title.
                groupDropDown.Items.Add(new ListItem(MailHelpers.GetResourceString("LI_AllGroups"), "0"));
                foreach (string group in DataConnectorInst.GetDistinctFormattedValues(groupField))
                {
                    groupDropDown.Items.Add(new ListItem(group, group));
                }
                groupDropDown.SelectedIndexChanged += new EventHandler(OnGroupChanged);
                groupRow = formTable.AddRow(new TextLabel("&nbsp;"), new TextLabel(DataConnectorInst.GetFieldTitle(groupField)), groupDropDown, new TextLabel("&nbsp;"));
            }

            if (SelectionRenderMode == SelectionRenderMode.DropDown)
            {
                newsletterSelection = new ListBox() { SelectionMode = ListSelectionMode.Multiple };
            }
            else
            {
                newsletterSelection = new CheckBoxList();
            }
            newsletterSelection.ID = "newsletterSelection";
            // Filled with all newsletters first. New subscribers get the default preselection,
            // while edits show the stored subscriptions.
            FillNewsletterSelection(DisplayedItems.All, SiteMode == Mode.Subscription);
            formTable.AddRow(new TextLabel("&nbsp;"), new TextLabel(MailHelpers.GetResourceString("LB_Newsletters")), newsletterSelection, new TextLabel("&nbsp;"));

            submitButton = new Button();
            submitButton.ID = "btSubmit";
            submitButton.CssClass = "ms-ButtonHeightWidth2";
            submitButton.Text = MailHelpers.GetResourceString("BT_Submit");
            // The handler runs in the postback event stage, after OnLoad has found the subscriber
            // again.
            submitButton.Click += new EventHandler(SubmitSubscription);
            formTable.AddRow(new TextLabel("&nbsp;"), new TextLabel("&nbsp;"), submitButton, new TextLabel("&nbsp;"));

            return formTable;
        }

        private void FillNewsletterSelection(DisplayedItems itemsToDisplay, bool preselection)
        {
            // Clearing first lets OnGroupChanged and OnPreRender call this again without
            // duplicating entries.
            newsletterSelection.Items.Clear();

            SPFieldLookupValueCollection subscriptions;
            if (SubscriberListItem != null)
            {
                // The subscriber's subscriptions are lookups to newsletter items. With no
                // subscriber the collection is empty, so only preselection can mark items.
                subscriptions = DataConnectorInst.GetSubscriptionLookupValues(SubscriberListItem);
            }
            else
            {
                subscriptions = new SPFieldLookupValueCollection();
            }
            IEnumerable newsletters;
            switch (itemsToDisplay)
            {
                case DisplayedItems.All:
                    newsletters = DataConnectorInst.GetSubscriptionItems();
                    break;
                case DisplayedItems.Group:
                    // "0" is the all-groups entry of the group drop-down.
                    if (groupDropDown.SelectedValue == "0")
                    {
                        newsletters = DataConnectorInst.GetSubscriptionItems();
                    }
                    else
                    {
                        newsletters = DataConnectorInst.GetItemsByFormattedValue(groupField, groupDropDown.SelectedValue);
                    }
                    break;
                default:
                    newsletters = DataConnectorInst.GetSubscriptionItems();
                    break;
            }
            // The first field of the type view is used as the visible title of each newsletter.
            string titleField = DataConnectorInst.GetViewFirstField();
            foreach (SPListItem newsletter in newsletters)
            {
                string title = newsletter.GetFormattedValue(titleField);
                if (itemsToDisplay == DisplayedItems.Group && groupField != string.Empty && groupDropDown.SelectedValue == "0")
                {
                    // With all groups listed, each title is prefixed by its group, so "Weekly" in
                    // group "Sports" reads "Sports -> Weekly".
                    title = newsletter.GetFormattedValue(groupField) + " -> " + title;
                }
                ListItem item = new ListItem(title, newsletter.ID.ToString());
                // The Preselection values are compared as formatted text against localized
                // resource strings, so the list's choice texts must match them.
                if (preselection && newsletter.GetFormattedValue("Preselection") == MailHelpers.GetResourceString("PreselectionTrue"))
                {
                    item.Selected = true;
                }
                // A forced newsletter is always selected, whatever the preselection flag. It can
                // be locked only in checkbox mode, and stays changeable in the list box.
                if (newsletter.GetFormattedValue("Preselection") == MailHelpers.GetResourceString("PreselectionForced"))
                {
                    item.Selected = true;
                    if (SelectionRenderMode == SelectionRenderMode.Checkbox)
                    {
                        item.Enabled = false;
                    }
                }
                // ShortDescription, when the list has it, becomes the item's tooltip.
                if (newsletter.Fields.ContainsField("ShortDescription"))
                {
                    item.Attributes.Add("title", newsletter.GetFormattedValue("ShortDescription"));
                }
                foreach (SPFieldLookupValue subscription in subscriptions)
                {
                    // Matches on newsletter ID. A subscriber with lookups 3 and 7 gets the items
                    // with values "3" and "7" selected.
                    if (subscription.LookupId.ToString() == item.Value)
                    {
                        item.Selected = true;
                        // In Selected mode only matched items are added, and the break stops
                        // scanning after the match. Unmatched newsletters are left out.
                        if (itemsToDisplay == DisplayedItems.Selected)
                        {
                            newsletterSelection.Items.Add(item);
                            break;
                        }
                    }
                }
                // The other modes add every newsletter, selected or not.
                if (itemsToDisplay != DisplayedItems.Selected)
                {
                    newsletterSelection.Items.Add(item);
                }
            }
        }

        private void LoadSendingWebPart()
        {
            // Runs with elevated rights so the sending page can be opened whatever the current
            // user may access.
            SPSecurity.RunWithElevatedPrivileges(delegate()
            {
                try
                {
                    // Opens the site and web of the configured sending page and reads that page's
                    // shared web parts.
                    using (SPSite sendingWebPartSite = new SPSite(SendingWebPartPageURL))
                    {
                        using (SPWeb sendingWebPartWeb = sendingWebPartSite.OpenWeb())
                        {
                            sendingWeb = sendingWebPartWeb;
                            sendingWeb.AllowUnsafeUpdates = true;
                            SPLimitedWebPartManager mgr = sendingWebPartWeb.GetLimitedWebPartManager(SendingWebPartPageURL, PersonalizationScope.Shared);

                            foreach (System.Web.UI.WebControls.WebParts.WebPart webPart in mgr.WebParts)
                            {
                                // The first open SendingWebPart on the page is used, and closed
                                // ones are skipped.
                                if (webPart is SendingWebPart && !webPart.IsClosed)
                                {
                                    sendingWebPart = (SendingWebPart)webPart;
                                    break;
                                }
                            }
                            if (sendingWebPart == null)
                            {
                                throw new Exception();
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure here, including a bad URL or no sending part on the page, is
                    // reported as one localized "no link to sending web part" error, which OnInit
                    // and the callers turn into ErrorMessage.
                    throw new Exception(MailHelpers.GetResourceString("ERR_NoLinkToSendingWebPart"));
                }
            }
            );
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);
            // The connector exists only if something used DataConnectorInst during this request;
            // its elevated web is released when the page unloads.
            if (dataConnector != null)
            {
                dataConnector.DisposeElevatedWeb();
            }
        }
    }
}
