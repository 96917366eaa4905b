/*
 * A SharePoint web part that lets a user pick a newsletter item, preview it as text or HTML filled
 * in for the first subscriber, send it synchronously to test subscribers plus the current user, or
 * start a background thread that sends it to all recipients. Configuration lives in shared
 * personalizable properties; the hidden list, view and field IDs are written by OnSpObjectPicked
 * when the SubscriberManager identifies objects for a web admin. On each request OnLoad checks the
 * subscription page web and ensures the schema. CreateChildControls builds the grid, button
 * handlers run on postback, OnPreRender sets button state, RenderContents writes errors or the
 * grid, and OnUnload disposes the connector's elevated web unless the sending thread took it over.
 * The running flag and thread error are static, so every instance in the process shares them.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using System.ComponentModel;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Administration;
using System.Text.RegularExpressions;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Newsletter.Mailing;

namespace CybeTix.Newsletter
{

    /// <summary>
    /// Web part page for sending newsletters; list, view and field names and IDs come from its
    /// personalized properties, and SharePoint access goes through SubscriberManager and
    /// NewsletterMailer.
    /// </summary>
    public class SendingWebPart : NewsletterWebPart
    {
        #region static members

        /// <summary>
        /// Static, so it spans all requests and all instances in the process. The submit handler
        /// sets it under sendingThreadLock, SendSubscribers clears it when the thread ends with or
        /// without an error, and OnPreRender disables the submit button while it is true.
        /// </summary>
        private static bool sendingThreadRunning = false;

        /// <summary>
        /// Written by the background thread when SendNewsletter throws. Because it is static, the
        /// next render of any instance shows it once in RenderContents and then clears it. While it
        /// is non-empty, OnPreRender skips setting up the buttons.
        /// </summary>
        private static string errorMessageSendingThread = string.Empty;

        /// <summary>
        /// Guards the check and the set of the running flag, so that two clicks cannot both start
        /// a sending.
        /// </summary>
        private static readonly object sendingThreadLock = new object();

        /// <summary>
        /// Instance access to the static running flag; reads and writes affect every instance in
        /// the process.
        /// </summary>
        protected bool SendingThreadRunning
        {
            get { return sendingThreadRunning; }
            set { sendingThreadRunning = value; }
        }

        /// <summary>
        /// Instance access to the static sending-thread error; clearing it here clears it for all
        /// instances.
        /// </summary>
        protected string ErrorMessageSendingThread
        {
            get { return errorMessageSendingThread; }
            set { errorMessageSendingThread = value; }
        }

        #endregion

        #region internal types

        /// <summary>
        /// Chooses which body field CompileNewsletter reads (BodyTEXT or BodyHTML) and whether edit
        /// and unsubscribe tokens become bare URLs or links.
        /// </summary>
        internal enum NewsletterFormat
        {
            TEXT,
            HTML
        }

        /// <summary>
        /// Filter for the newsletter dropdown. The ToString() names of the members double as the
        /// radio button values, and OnViewModeChanged compares against those names.
        /// </summary>
        internal enum NewsletterViewMode
        {
            All,
            NotSent
        }

        #endregion

        #region constructor

        public SendingWebPart()
            : base()
        { }

        #endregion

        #region personalize properties

        /// <summary>
        /// Backing fields for the hidden shared IDs. They are not shown in the tool pane and are
        /// filled only by OnSpObjectPicked.
        /// </summary>
        private Guid m_SubscriberSPListID;
        private Guid m_NewsletterTypeSPListID;
        private Guid m_NewsletterSPListID;
        private Guid m_LogSPListID;
        private Guid m_SendingsLookupFieldID;
        private Guid m_SubscriptionLookupFieldID;
        private Guid m_TypedeclarationLookupFieldID;
        private Guid m_NewslettertypeSubscriptionViewID;
        private Guid m_SubscriberSubscriptionViewID;

        /// <summary>
        /// Subscriber Sharepoint List ID
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid SubscriberSPListID
        {
            get { return m_SubscriberSPListID; }
            set { m_SubscriberSPListID = value; }
        }

        /// <summary>
        /// Newsletter TYPE Sharepoint List ID
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid NewsletterTypeSPListID
        {
            get { return m_NewsletterTypeSPListID; }
            set { m_NewsletterTypeSPListID = value; }
        }

        /// <summary>
        /// Newsletter Sharepoint List ID
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid NewsletterSPListID
        {
            get { return m_NewsletterSPListID; }
            set
            {
                m_NewsletterSPListID = value;
            }
        }

        /// <summary>
        /// Log Sharepoint List ID
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid LogSPListID
        {
            get { return m_LogSPListID; }
            set { m_LogSPListID = value; }
        }

        /// <summary>
        /// Sendings TYPE Field
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid SendingsLookupFieldID
        {
            get { return m_SendingsLookupFieldID; }
            set { m_SendingsLookupFieldID = value; }
        }

        /// <summary>
        /// Subscription Field
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid SubscriptionLookupFieldID
        {
            get { return m_SubscriptionLookupFieldID; }
            set { m_SubscriptionLookupFieldID = value; }
        }

        /// <summary>
        /// Typedeclaration Field
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid TypedeclarationLookupFieldID
        {
            get { return m_TypedeclarationLookupFieldID; }
            set { m_TypedeclarationLookupFieldID = value; }
        }

        /// <summary>
        /// Await ID for Newslettertype Subscription Web Part View
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid NewslettertypeSubscriptionViewID
        {
            get { return m_NewslettertypeSubscriptionViewID; }
            set { m_NewslettertypeSubscriptionViewID = value; }
        }

        /// <summary>
        /// Await ID for Subscriber Subscription Web Part View
        /// </summary>
        [Personalizable(PersonalizationScope.Shared)]
        [WebBrowsable(false)]
        public Guid SubscriberSubscriptionViewID
        {
            get { return m_SubscriberSubscriptionViewID; }
            set { m_SubscriberSubscriptionViewID = value; }
        }
        #endregion

        #region member properties

        ///<summary>
        /// private member: dataconnector instance
        ///</summary>
        private SubscriberManager dataConnector = null;

        /// <summary>
        /// Set when this instance started the sending thread, which then owns the connector.
        /// </summary>
        private bool sendingThreadStarted = false;

        ///<summary>
        /// dataconnector instance
        ///</summary>
        internal SubscriberManager DataConnectorInst
        {
            get
            {
                // Created once per web part instance, with the current SPWeb and this part as its
                // configuration source.
                if (dataConnector == null)
                {
                    dataConnector = new SubscriberManager(SPWeb, this);

                    // Only web admins get the identification callback, so the list, view and field
                    // IDs are written back only on an admin's request.
                    if (SPWeb.UserIsWebAdmin)
                    {
                        // configuration depends on connection configuration
                        dataConnector.identificationHandler += new ObjectIdentifiedHandler(OnSpObjectPicked);
                    }
                }

                return dataConnector;
            }
        }

        /// <summary>
        /// private member: sending instance
        /// </summary>
        private NewsletterMailer sending = null;

        /// <summary>
        /// sending instance
        /// </summary>
        internal NewsletterMailer SendingInst
        {
            get
            {
                // Built on first use from the connector and the current configuration values.
                // Reading Version here runs the license check if it has not run yet in this
                // instance.
                if (sending == null)
                {
                    sending = new NewsletterMailer(SPWeb, DataConnectorInst, SmtpHostname, SubscriptionWebPartPageURL, Version,
                                          InternalLinkBaseURL);
                }

                return sending;
            }
        }

        /// <summary>
        /// private member:
        /// subwebpart web
        /// </summary>
        private SPWeb m_SubWebPartWeb;

        /// <summary>
        /// holds the subscriptionwebpart web object soo that
        /// only one connection is opened
        /// </summary>
        protected SPWeb SubscriptionWebPartWeb
        {
            get
            {
                if (m_SubWebPartWeb == null)
                {
                    // Resolves the web that holds the configured subscription page under the
                    // current site and caches it for the rest of the request. If it cannot be
                    // resolved, the getter throws a localized error; OnLoad and the submit handler
                    // read .Url only to trigger this check.
                    m_SubWebPartWeb = MailHelpers.FindWebOrNull(SPSite, SubscriptionWebPartPageURL);

                    if (m_SubWebPartWeb == null)
                    {
                        throw new Exception(
                            MailHelpers.GetResourceString("ERR_NoLinkToSubscriptionWebPart"));
                    }
                }

                return m_SubWebPartWeb;
            }
        }

        #endregion

        #region Version

        /// <summary>
        /// current activated version
        /// </summary>
        private LicensingVersion version = LicensingVersion.Undefined;


        /// <summary>
        /// holds the license info object
        /// </summary>
        internal LicensingVersion Version
        {
            get
            {
                // Undefined means not yet evaluated, so the license check runs at most once per
                // instance.
                if (version != LicensingVersion.Undefined)
                {
                    return version;
                }

                // Evaluates the License XML against the farm's server names from GetServerNames.
                // If the license is not valid, the result is Trial, which caps a full sending at
                // fewer than 25 subscribers and adds a version banner in RenderContents.
                Licensing licensing = new Licensing(License, GetServerNames());

                if (licensing.IsLicensed())
                {
                    version = licensing.LicenseVersion;
                }
                else
                {
                    version = LicensingVersion.Trial;
                }

                return version;
            }
        }

        #endregion

        #region Web Part Properties

        /// <summary>
        /// URL Address of subscriptionWebPart Page
        /// </summary>
        private string m_SubscriptionWebPartPageURL = string.Empty;

        /// <summary>
        /// URL Address of subscriptionWebPart Page
        /// </summary>
        [Category("Configuration"),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Subscription WebPart Page URL")]
        public string SubscriptionWebPartPageURL
        {
            get { return m_SubscriptionWebPartPageURL; }
            set
            {
                // The greedy pattern keeps everything up to the last ".aspx" on the first line, so
                // "/Pages/Subscribe.aspx?ID=3" is stored as "/Pages/Subscribe.aspx". A value with
                // no ".aspx" gives an unsuccessful match whose text is empty, so the stored URL
                // becomes empty.
                if (Regex.Match(value, @".*\.aspx") != null)
                {
                    m_SubscriptionWebPartPageURL = Regex.Match(value, @".*\.aspx").ToString();
                }
                else
                {
                    value = string.Empty;
                }
            }
        }

        /// <summary>
        /// URL Address of smtp Server
        /// </summary>
        private string m_SmtpHostname = string.Empty;

        /// <summary>
        /// URL Address of smtp Server
        /// </summary>
        [Category("Configuration"), WebBrowsable(true), Personalizable(PersonalizationScope.Shared), WebDisplayName("SMTP Client Hostname")]
        public string SmtpHostname
        {
            get
            {
                // Null or empty falls back to "localhost", and that fallback is stored in the
                // field.
                if (m_SmtpHostname == null || m_SmtpHostname == string.Empty)
                {
                    m_SmtpHostname = "localhost";
                }

                return m_SmtpHostname;
            }
            set { m_SmtpHostname = value; }
        }

        /// <summary>
        /// Subscriber Sharepoint List name
        /// </summary>
        private string m_SubscriberSPListTitle = null;

        /// <summary>
        /// Subscriber Sharepoint List name
        /// </summary>
        [Category("Configuration"),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Subscriber list name"),
        WebDescription("Name of the List Subscriber the WebPart should use")]
        public string SubscriberSPListTitle
        {
            get
            {
                // Null means never set and yields the default title, which is not stored. An empty
                // string is returned as is.
                if (m_SubscriberSPListTitle == null)
                {
                    return "Subscriber";
                }

                return m_SubscriberSPListTitle;
            }
            set { m_SubscriberSPListTitle = value; }
        }

        /// <summary>
        /// Newsletter TYPE Sharepoint List name
        /// </summary>
        private string m_NewsletterTypeSPListTitle = null;

        /// <summary>
        /// Newsletter TYPE Sharepoint List name
        /// </summary>
        [Category("Configuration"),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Newslettertype list name"),
        WebDescription("Name of the List Newslettertype the WebPart should use")]
        public string NewsletterTypeSPListTitle
        {
            get
            {
                // Same rule as the subscriber title: only null maps to the default
                // "Newslettertype".
                if (m_NewsletterTypeSPListTitle == null)
                {
                    return "Newslettertype";
                }

                return m_NewsletterTypeSPListTitle;
            }
            set { m_NewsletterTypeSPListTitle = value; }
        }

        /// <summary>
        /// Newsletter Sharepoint List name
        /// </summary>
        private string m_NewsletterSPListTitle = null;

        /// <summary>
        /// Newsletter Sharepoint List name
        /// </summary>
        [Category("Configuration"),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Newsletter list name"),
        DefaultValue("Newsletter"),
        WebDescription("Name of the List Newsletter the WebPart should use")]
        public string NewsletterSPListTitle
        {
            get
            {
                // Only null maps to "Newsletter". The DefaultValue attribute matches this
                // fallback.
                if (m_NewsletterSPListTitle == null)
                {
                    return "Newsletter";
                }

                return m_NewsletterSPListTitle;
            }
            set { m_NewsletterSPListTitle = value; }
        }

        /// <summary>
        /// Log Sharepoint List name
        /// </summary>
        private string m_LogSPListTitle = null;

        /// <summary>
        /// Log Sharepoint List name
        /// </summary>
        [Category("Configuration"),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Log list name"),
        WebDescription("Name of the List Log the WebPart should use")]
        public string LogSPListTitle
        {
            get
            {
                // Only null maps to the default "Log".
                if (m_LogSPListTitle == null)
                {
                    return "Log";
                }

                return m_LogSPListTitle;
            }
            set { m_LogSPListTitle = value; }
        }

        /// <summary>
        /// Link to a webpage the newsletter contains
        /// </summary>
        private string m_InternalLinkBaseURL = null;

        /// <summary>
        /// Link to a webpage the newsletter contains
        /// </summary>
        [Category("Configuration"),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Internal Link Base URL"),
        WebDescription("Links in your newsletter that refers to internal sharepoint content are converted to relative links. To fix this you can enter a base url here")]
        public string InternalLinkBaseURL
        {
            get
            {
                // When unset, the site collection URL becomes the base for internal links, and it
                // is stored after the first read.
                if (m_InternalLinkBaseURL == null)
                {
                    m_InternalLinkBaseURL = SPSite.Url;
                }
                return m_InternalLinkBaseURL;
            }
            set { m_InternalLinkBaseURL = value; }
        }

        /// <summary>
        /// License Property
        /// </summary>
        private string m_License = null;

        /// <summary>
        /// License Property
        /// </summary>
        [Category("Configuration"),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("License"),
        DefaultValue(""),
        WebDescription("XML formatted license file")]
        public string License
        {
            get
            {
                // Null is normalized to empty before it is handed to Licensing.
                if (m_License == null)
                {
                    m_License = string.Empty;
                }

                return m_License;
            }
            set { m_License = value; }
        }

        /// <summary>
        /// is true when LogSending or LogSubscription are true
        /// </summary>
        public bool Logging
        {
            // True when either kind of logging is switched on.
            get { return LogSending || LogSubscription; }
        }

        /// <summary>
        /// if true log sendings
        /// </summary>
        private bool? m_LogSending = null;

        /// <summary>
        /// if true log sendings
        /// </summary>
        [Category("Logging"),
        DefaultValue(false),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Log Sendings"),
        WebDescription("Logging of all sending events")]
        public bool LogSending
        {
            get
            {
                // An unset nullable reads as false and is stored that way from then on.
                if (m_LogSending == null)
                {
                    m_LogSending = false;
                }

                return (bool)m_LogSending;
            }
            set { m_LogSending = value; }
        }

        /// <summary>
        /// if true log subscriptions
        /// </summary>
        private bool? m_LogSubscription = null;

        /// <summary>
        /// if true log subscriptions
        /// </summary>
        [Category("Logging"),
        DefaultValue(false),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Log Subscriptions"),
        WebDescription("Logging of all subscribe/unsubscribe events")]
        public bool LogSubscription
        {
            get
            {
                // An unset nullable reads as false, like LogSending.
                if (m_LogSubscription == null)
                {
                    m_LogSubscription = false;
                }

                return (bool)m_LogSubscription;
            }
            set { m_LogSubscription = value; }
        }

        /// <summary>
        /// if true activate double opt in
        /// will send emails with an id and a code to activation page
        /// if correct chose subscription state will be assigned
        /// </summary>
        private bool? m_ActivateDoubleOptIn = null;

        /// <summary>
        /// if true activate double opt in
        /// will send emails with an id and a code to activation page
        /// if correct chose subscription state will be assigned
        /// </summary>
        [Category("Configuration"),
        DefaultValue(true),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Activate Double-Opt-In"),
        WebDescription("When checked subscriber user must confirm his email address with the help of an activation email")]
        public bool ActivateDoubleOptIn
        {
            get
            {
                // Unlike the logging flags, an unset value defaults to true.
                if (m_ActivateDoubleOptIn == null)
                {
                    m_ActivateDoubleOptIn = true;
                }

                return (bool)m_ActivateDoubleOptIn;
            }
            set { m_ActivateDoubleOptIn = value; }
        }

        /// <summary>
        /// if true the email address of the signed in sharepoint user
        /// is used exclusively
        /// </summary>
        private bool m_UseADEmailExclusively = false;

        /// <summary>
        /// if true the email address of the signed in sharepoint user
        /// is used exclusively
        /// </summary>
        [Category("Configuration"),
        DefaultValue(false),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Use Email from AD exclusively"),
        WebDescription("When checked subscriber user must be signed in. Email Address will be used form SharePoint \"MySettings\" and cannot be changed")]
        public bool UseADEmailExclusively
        {
            get { return m_UseADEmailExclusively; }
            set { m_UseADEmailExclusively = value; }
        }

        /// <summary>
        /// if true send status e-map to sender user when sending is finished
        /// </summary>
        private bool m_SendStatusyMail = false;

        /// <summary>
        /// if true send status e-map to sender user when sending is finished
        /// </summary>
        [Category("Configuration"),
        DefaultValue(true),
        WebBrowsable(true),
        Personalizable(PersonalizationScope.Shared),
        WebDisplayName("Send status mail"),
        WebDescription("If checked a mail with status information is sent to sender user when finshed sending all newsletters")]
        public bool SendStatusyMail
        {
            // Passed to SendNewsletter only by the full sending thread; test sendings always pass
            // false.
            get { return m_SendStatusyMail; }
            set { m_SendStatusyMail = value; }
        }

        #endregion

        #region Verbs

        public override System.Web.UI.WebControls.WebParts.WebPartVerbCollection Verbs
        {
            get
            {
                // Verbatim string, so each "\n" stays as a backslash and an n. Inside the
                // javascript: alert those become newline escapes in the dialog text.
                string msg = @"CybeTix Newsletter WebPart for Microsoft SharePoint\n                              Version 1.1.0.5\n\n   Copyright (C) 2007 CybeTix International GmbH\n                              All rights reserved.";

                WebPartVerb about
                    = new WebPartVerb("SendingWebPart_Info", @"javascript:alert(""" + msg + @""")");
                about.Text = MailHelpers.GetResourceString("About");

                // Adds the About verb after the verbs inherited from the base part.
                return new WebPartVerbCollection(base.Verbs, new WebPartVerb[] { about });
            }
        }

        #endregion

        #region Control Processing

        protected override void OnLoad(EventArgs e)
        {
            // An error already set by the base class stops loading, and the later phases then
            // render only that message.
            if (ErrorMessage != string.Empty)
            {
                return;
            }

            try
            {
                // Any failure from base loading, resolving the subscription web or ensuring the
                // schema ends up in ErrorMessage. CreateChildControls, OnPreRender and
                // RenderContents then skip their normal work.
                base.OnLoad(e);

                // Discarded read that only forces the SubscriptionWebPartWeb getter to resolve the
                // page, or to throw.
                _ = SubscriptionWebPartWeb.Url;

                // Runs on every load, before any control or handler uses the lists.
                DataConnectorInst.EnsureSchema();
            }
            catch (Exception oEx)
            {
                ErrorMessage = oEx.Message;
            }
        }


        /// <summary>
        /// Created in CreateChildControls and left null when ErrorMessage was already set at that
        /// point.
        /// </summary>
        private LayoutTable tbGrid;

        private DropDownList ddlNewsletter;
        private Label lblNewsletter;
        private RadioButtonList rblNewsletterViewMode;

        private Button btSubmit;
        private Button btSendTestSubscriber;
        private Button btPreviewHTML;
        private Button btPreviewTEXT;

        private PlaceHolder phPreview;


        /// <summary>
        /// Create all your controls here for rendering.
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Leaves every control field null. Later phases therefore check ErrorMessage before
            // touching them.
            if (ErrorMessage != string.Empty)
            {
                return;
            }


            #region Table

            //Content Table
            Unit[] unitsContent = new Unit[] { Unit.Percentage(1), Unit.Percentage(30), Unit.Percentage(68), Unit.Percentage(1) };
            // Four columns at 1%, 30%, 68% and 1%: a spacer, the labels, the inputs and another
            // spacer.
            tbGrid = new LayoutTable(unitsContent);

            #endregion

            #region Newsletter


            //Headline
            TextLabel label_Newsletter = new TextLabel(MailHelpers.GetResourceString("LB_NewsletterToSend"));
            label_Newsletter.CssClass = "ms-formlabel ms-standardheader";

            ddlNewsletter = new DropDownList();
            lblNewsletter = new Label();
            lblNewsletter.CssClass = "ms-error";

            // A selection change posts back, so OnPreRender re-reads the chosen item and updates
            // the approval notice.
            ddlNewsletter.AutoPostBack = true;
            ddlNewsletter.ID = "ddlNewsletter";
            // The first fill uses NotSent, which matches the radio item that is preselected below.
            FillNewsletterDropDown(ddlNewsletter, NewsletterViewMode.NotSent);


            //Body
            TableRow trBodyRow = tbGrid.AddRow(new TextLabel("&nbsp;"), label_Newsletter);
            trBodyRow.Controls.Add(new ControlCell(ddlNewsletter, lblNewsletter));
            trBodyRow.Controls.Add(new ControlCell(new TextLabel("&nbsp;")));


            #region RadioButtonList to switch NewsletterViewMode

            rblNewsletterViewMode = new RadioButtonList();
            rblNewsletterViewMode.ID = "rblNewsletterViewMode";
            rblNewsletterViewMode.AutoPostBack = true;

            ListItem li = new ListItem();
            li.Text = MailHelpers.GetResourceString("LI_NotSent");
            li.Value = NewsletterViewMode.NotSent.ToString();
            // The preselected item must agree with the initial NotSent fill of the dropdown.
            li.Selected = true;
            rblNewsletterViewMode.Items.Add(li);

            li = new ListItem();
            li.Text = MailHelpers.GetResourceString("LI_All");
            li.Value = NewsletterViewMode.All.ToString();
            rblNewsletterViewMode.Items.Add(li);

            // Refills the dropdown when the user switches between unsent and all newsletters.
            rblNewsletterViewMode.SelectedIndexChanged += new EventHandler(OnViewModeChanged);

            // The radio list sits under the dropdown in the input column.
            tbGrid.AddRow(new TextLabel("&nbsp;"), new TextLabel("&nbsp;"), rblNewsletterViewMode, new TextLabel("&nbsp;"));

            #endregion


            #region Buttons

            // create table for the buttons
            Unit[] unitsButtons = new Unit[] { Unit.Percentage(25), Unit.Percentage(25),  Unit.Percentage(25),  Unit.Percentage(25)};
            LayoutTable tbButtons = new LayoutTable(unitsButtons);

            btPreviewTEXT = new Button();
            btPreviewTEXT.ID = "btPreviewTEXT";
            btPreviewTEXT.CssClass = "ms-ButtonHeightWidth2";
            btPreviewTEXT.Text = MailHelpers.GetResourceString("BT_PreviewTEXT");
            btPreviewTEXT.Click += new EventHandler(SendingWebPart_PreviewTEXTClick);

            btPreviewHTML = new Button();
            btPreviewHTML.ID = "btPreviewHTML";
            btPreviewHTML.CssClass = "ms-ButtonHeightWidth2";
            btPreviewHTML.Text = MailHelpers.GetResourceString("BT_PreviewHTML");
            btPreviewHTML.Click += new EventHandler(SendingWebPart_PreviewHTMLClick);

            btSendTestSubscriber = new Button();
            // The browser confirm returns false on cancel, which stops the postback. The resource
            // text is placed inside a single-quoted JavaScript string.
            btSendTestSubscriber.OnClientClick = "return confirm('" + MailHelpers.GetResourceString("CONFIRM_SendNewsletter") + "');";
            btSendTestSubscriber.ID = "btSendTestSubscriber";
            btSendTestSubscriber.CssClass = "ms-ButtonHeightWidth2";
            // Texts longer than 23 characters are cut to 18 characters plus "...", and the full
            // text goes into the tooltip. A 30-character text shows as 21 characters.
            if (MailHelpers.GetResourceString("BT_SendTestSubscriber").Length > 23)
            {
                btSendTestSubscriber.Text = MailHelpers.GetResourceString("BT_SendTestSubscriber").Substring(0, 18) + "...";
                btSendTestSubscriber.ToolTip = MailHelpers.GetResourceString("BT_SendTestSubscriber");
            }
            else
            {
                btSendTestSubscriber.Text = MailHelpers.GetResourceString("BT_SendTestSubscriber");
            }
            btSendTestSubscriber.Click += new EventHandler(SendingWebPart_btSendTestSubscriberClick);

            btSubmit = new Button();
            btSubmit.ID = "btSubmit";
            btSubmit.CssClass = "ms-ButtonHeightWidth2";
            btSubmit.Click += new EventHandler(SendingWebPart_btSubmitClick);
            // Uses the same confirm prompt as the test button, so both kinds of sending need a
            // browser confirmation.
            btSubmit.OnClientClick = "return confirm('" + MailHelpers.GetResourceString("CONFIRM_SendNewsletter") + "');";
            // The threshold here is 22 characters rather than 23, with the same 18-character cut.
            // A 22-character text is shown in full.
            if (MailHelpers.GetResourceString("BT_SendSubscriber").Length > 22)
            {
                btSubmit.Text = MailHelpers.GetResourceString("BT_SendSubscriber").Substring(0, 18) + "...";
                btSubmit.ToolTip = MailHelpers.GetResourceString("BT_SendSubscriber");
            }
            else
            {
                btSubmit.Text = MailHelpers.GetResourceString("BT_SendSubscriber");
            }

            // Left, centered, centered and right alignment for the text preview, HTML preview,
            // test send and full send buttons.
            tbButtons.SetAlignments(new HorizontalAlign[] { HorizontalAlign.Left, HorizontalAlign.Center, HorizontalAlign.Center, HorizontalAlign.Right });
            tbButtons.AddRow(btPreviewTEXT, btPreviewHTML, btSendTestSubscriber, btSubmit);

            // drop table into the small row
            tbGrid.AddRow(new TextLabel("&nbsp;"), tbButtons, tbButtons, new TextLabel("&nbsp;")).Height =
                Unit.Pixel(35);

            // drop an empty row
            tbGrid.AddRow(new TextLabel("&nbsp;"));

            // The preview handlers fill this placeholder after CreateChildControls. A preview
            // shows only in the response to its own click.
            phPreview = new PlaceHolder();
            phPreview.ID = "phPreview";

            tbGrid.AddRow(new TextLabel("&nbsp;"), phPreview, phPreview, new TextLabel("&nbsp;"));

            #endregion


            //Render tbGrid
            Controls.Add(tbGrid);

            #endregion
        }

        protected override void OnPreRender(EventArgs e)
        {
            // The base part runs first. An error from OnLoad, a handler or the sending thread then
            // leaves the buttons as they are.
            base.OnPreRender(e);

            if (ErrorMessage != string.Empty || ErrorMessageSendingThread != string.Empty)
            {
                return;
            }
            else if (ddlNewsletter.Items.Count == 0 || ddlNewsletter.SelectedValue == "-1")
            {
                btSubmit.Visible = false;
                btPreviewTEXT.Visible = false;
                btPreviewHTML.Visible = false;
                btSendTestSubscriber.Visible = false;
                lblNewsletter.Text = string.Empty;

                // Adds the "-1" placeholder only when the list is empty. The next postback then
                // sees it as selected and takes this branch again.
                if (ddlNewsletter.Items.Count == 0)
                {
                    ddlNewsletter.Items.Add(new ListItem(MailHelpers.GetResourceString("LI_NoNewsletter"), "-1"));
                }
            }
            else
            {
                btSubmit.Visible = true;
                btPreviewTEXT.Visible = true;
                btPreviewHTML.Visible = true;
                btSendTestSubscriber.Visible = true;
                // Disabled while any sending thread in the process is running, because the flag is
                // static.
                btSubmit.Enabled = !SendingThreadRunning;

                // The selected value is the newsletter item's ID. Draft level means content
                // approval is enabled and the item is not yet approved, which shows a notice
                // beside the dropdown.
                SPListItem newsletterItem = DataConnectorInst.GetNewsletterById(Convert.ToInt32(ddlNewsletter.SelectedValue));

                //Content approval is enabled
                if (newsletterItem.Level == SPFileLevel.Draft)
                {
                    lblNewsletter.Text = " " + MailHelpers.GetResourceString("ApprovalStatusPending");
                }
                else
                {
                    lblNewsletter.Text = string.Empty;
                }
            }
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            // A page error replaces all other output.
            if (ErrorMessage != string.Empty)
            {
                writer.Write(this.ErrorMessage);

                return;
            }

            // The thread error is rendered once and cleared. Whichever request renders first after
            // the failure shows it, even if it came from another user's sending.
            if (ErrorMessageSendingThread != string.Empty)
            {
                writer.Write("Error from Sending Thread: " + ErrorMessageSendingThread);
                ErrorMessageSendingThread = string.Empty;

                return;
            }

            // The Trial banner is right-aligned above the grid and shows the license level and the
            // component version.
            if (Version == LicensingVersion.Trial)
            {
                writer.AddAttribute(HtmlTextWriterAttribute.Align, "right");
                writer.RenderBeginTag(HtmlTextWriterTag.Div);
                writer.Write(Version + " - " + ComponentVersion);
                writer.RenderEndTag();
            }

            // Reached only when CreateChildControls built the grid, since both it and this method
            // stop on the same ErrorMessage.
            tbGrid.RenderControl(writer);
        }

        protected override void OnUnload(EventArgs e)
        {
            base.OnUnload(e);

            // Only disposed if the connector was actually created during this request and not
            // handed on to the sending thread.
            if (dataConnector != null && !sendingThreadStarted)
            {
                dataConnector.DisposeElevatedWeb();
            }
        }


        #region Event Handler

        /// <summary>
        /// called when the data connector identified a configured sharepoint object
        /// </summary>
        /// <param name="sender">data connector</param>
        /// <param name="newValue">identified object</param>
        internal void OnSpObjectPicked(object sender, SPObjectIdentification newValue)
        {
            // The connector adds this handler only for admins; the repeated check keeps non-admin
            // requests from writing shared settings.
            if (!SPWeb.UserIsWebAdmin)
            {
                return;
            }

            // Stores the title and ID, or the ID alone, for the identified object. After the
            // newsletter type list or the type declaration field is stored, the connector is asked
            // to ensure its defaults using the value just set.
            switch (newValue.SPObject)
            {
                case SPObject.NewsletterList:
                    this.NewsletterSPListTitle = newValue.Title;
                    this.NewsletterSPListID = newValue.ID;
                    break;

                case SPObject.NewslettertypeList:
                    this.NewsletterTypeSPListTitle = newValue.Title;
                    this.NewsletterTypeSPListID = newValue.ID;
                    DataConnectorInst.EnsureNewsletterTypeDefaults();
                    break;

                case SPObject.SubscriberList:
                    this.SubscriberSPListTitle = newValue.Title;
                    this.SubscriberSPListID = newValue.ID;
                    break;

                case SPObject.LogList:
                    this.LogSPListTitle = newValue.Title;
                    this.LogSPListID = newValue.ID;
                    break;

                case SPObject.NewslettertypeSubscriptionView:
                    this.NewslettertypeSubscriptionViewID = newValue.ID;
                    break;

                case SPObject.SubscriberSubscriptionView:
                    this.SubscriberSubscriptionViewID = newValue.ID;
                    break;

                case SPObject.SendingsLookupField:
                    this.SendingsLookupFieldID = newValue.ID;
                    break;

                case SPObject.SubscriptionLookupField:
                    this.SubscriptionLookupFieldID = newValue.ID;
                    break;

                case SPObject.TypedeclarationLookupField:
                    this.TypedeclarationLookupFieldID = newValue.ID;
                    DataConnectorInst.EnsureNewsletterDefaults();
                    break;
            }

            // Marks shared personalization as changed so the new values are saved. This also
            // happens when the identified object matches no case.
            this.SetPersonalizationDirty();
        }

        /// <summary>
        /// called when rblNewsletterViewMode changet
        /// </summary>
        /// <param name="sender">rblNewsletterViewMode RadioButtonList</param>
        /// <param name="e">New Value</param>
        protected void OnViewModeChanged(object sender, EventArgs e)
        {
            RadioButtonList rbl = rblNewsletterViewMode;

            // Compares against the enum names that were used as item values in
            // CreateChildControls. Any other value leaves the dropdown unchanged.
            if (rbl.SelectedValue == NewsletterViewMode.All.ToString())
            {
                FillNewsletterDropDown(ddlNewsletter, NewsletterViewMode.All);
            }
            else
            {
                if (rbl.SelectedValue == NewsletterViewMode.NotSent.ToString())
                {
                    FillNewsletterDropDown(ddlNewsletter, NewsletterViewMode.NotSent);
                }

            }
        }

        /// <summary>
        /// called when btSendTestSubscriber clicked
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click event</param>
        private void SendingWebPart_btSendTestSubscriberClick(object sender, EventArgs e)
        {
            try
            {
                string newslettertype = string.Empty;
                // Resolves the selected newsletter, then its type. A newsletter without a type is
                // logged with an empty type title.
                SPListItem newsletterTypeItem = DataConnectorInst.GetNewsletterTypeOfItem(DataConnectorInst.GetNewsletterById(Convert.ToInt32(ddlNewsletter.SelectedValue)));
                if (newsletterTypeItem != null)
                {
                    newslettertype = newsletterTypeItem.GetFormattedValue(SPBuiltInFieldName.Title);
                }

                // Logs the command before sending, with the current user, the displayed newsletter
                // title, the type title and the client address. A failed sending is therefore
                // still logged.
                DataConnectorInst.LogSendingEventShort(LogEvent.CommandSentToTestsubscriber, SPWeb.CurrentUser, ddlNewsletter.SelectedItem.Text, newslettertype, Page.Request.UserHostAddress);

                // Runs synchronously in this request; errors caught inside it go to ErrorMessage.
                SendTestSubscribers();
            }
            catch (Exception oEx)
            {
                ErrorMessage = oEx.Message;
            }
        }
        /// <summary>
        /// called when btSubmit clicked
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click event</param>
        private void SendingWebPart_btSubmitClick(object sender, EventArgs e)
        {
            try
            {
                // In Trial, 25 or more subscribers block the sending with a localized message
                // formatted with 25. With 24 subscribers the sending goes ahead.
                if (Version == LicensingVersion.Trial && DataConnectorInst.GetSubscriberCount() >= 25)
                {
                    throw new Exception(string.Format(MailHelpers.GetResourceString("ERR_MaxNumberSubscriberReached"), 25));
                }

                // Forces the subscription web check before logging and before the thread starts,
                // so an unresolved page fails here.
                _ = SubscriptionWebPartWeb.Url;

                string newslettertype = string.Empty;
                SPListItem newsletterTypeItem = DataConnectorInst.GetNewsletterTypeOfItem(DataConnectorInst.GetNewsletterById(Convert.ToInt32(ddlNewsletter.SelectedValue)));
                if (newsletterTypeItem != null)
                {
                    newslettertype = newsletterTypeItem.GetFormattedValue(SPBuiltInFieldName.Title);
                }

                // This is logged even when a running thread makes the click start nothing.
                DataConnectorInst.LogSendingEventShort(LogEvent.CommandSendToSubscriber, SPWeb.CurrentUser, ddlNewsletter.SelectedItem.Text, newslettertype, Page.Request.UserHostAddress);

                // Check and set happen inside one lock, so two simultaneous clicks cannot both see
                // the flag as false. A click while a sending runs does nothing and gives no
                // message.
                lock (sendingThreadLock)
                {
                    if (!SendingThreadRunning)
                    {
                        SendingThreadRunning = true;
                        Thread thread = new Thread(new ParameterizedThreadStart(SendSubscribers));
                        // Copies the request's cultures so that resource strings and formatting in
                        // the thread follow the requesting user.
                        thread.CurrentCulture = CultureInfo.CurrentCulture;
                        thread.CurrentUICulture = CultureInfo.CurrentUICulture;
                        // The thread goes on using the connector after this request has ended, so
                        // it disposes the connector's elevated web itself.
                        sendingThreadStarted = true;
                        // The selected value is passed as a string; SendSubscribers converts it to
                        // the item ID.
                        thread.Start(ddlNewsletter.SelectedValue);
                    }
                }
            }
            catch (Exception oEx)
            {
                ErrorMessage = oEx.Message;
            }
        }
        /// <summary>
        /// Preview HTML clicked
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click event</param>
        private void SendingWebPart_PreviewHTMLClick(object sender, EventArgs e)
        {
            try
            {
                Label lbl = new Label();
                // Clearing first makes a second preview click replace the earlier preview rather
                // than add to it.
                phPreview.Controls.Clear();

                // Placeholders and subscription links are filled from the first subscriber, so at
                // least one must exist; otherwise a localized notice is shown.
                if (DataConnectorInst.GetSubscriberCount() > 0)
                {
                    //Create 3 column layout table
                    Unit[] units =
                        new Unit[] { Unit.Pixel(20), Unit.Percentage(90), Unit.Pixel(20) };
                    // Three columns: 20 pixel margins around a 90% content cell.
                    LayoutTable tbPreview = new LayoutTable(units);


                    tbPreview.AddRow(new TextLabel("&nbsp"), new TextLabel("&nbsp"), new TextLabel("&nbsp"));

                    lbl.CssClass = "ms-vb";
                    // The compiled HTML is placed in a Label, whose Text renders unencoded, so the
                    // newsletter markup shows as formatted HTML.
                    lbl.Text =
                        CompileNewsletter(Convert.ToInt32(ddlNewsletter.SelectedValue), NewsletterFormat.HTML, DataConnectorInst.GetFirstSubscriber());

                    tbPreview.AddRow(new TextLabel("&nbsp"), lbl, new TextLabel("&nbsp"));

                    tbPreview.AddRow(new TextLabel("&nbsp"), new TextLabel("&nbsp"), new TextLabel("&nbsp"));

                    phPreview.Controls.Add(tbPreview);

                }
                else
                {
                    lbl.Text = MailHelpers.GetResourceString("ERR_NoPreviewPossible");
                    phPreview.Controls.Add(lbl);
                }

            }
            catch (Exception oEx)
            {
                ErrorMessage = oEx.Message;
            }
        }
        /// <summary>
        /// preview TEXT clicked
        /// </summary>
        /// <param name="sender">Button</param>
        /// <param name="e">Click event</param>
        private void SendingWebPart_PreviewTEXTClick(object sender, EventArgs e)
        {
            try
            {
                // The preview label is created before the branch, so the no-subscriber notice uses
                // it as well.
                Label lbl = new Label();
                lbl.CssClass = "ms-vb";
                phPreview.Controls.Clear();

                if (DataConnectorInst.GetSubscriberCount() > 0)
                {
                    //Create 3 column layout table
                    Unit[] units =
                        new Unit[] { Unit.Pixel(20), Unit.Percentage(90), Unit.Pixel(20) };
                    LayoutTable tbPreview = new LayoutTable(units);

                    tbPreview.AddRow(new TextLabel("&nbsp"), new TextLabel("&nbsp"), new TextLabel("&nbsp"));

                    // CompileNewsletter has already turned CRLF line breaks into <br/>, so the
                    // text body keeps its lines inside the HTML label.
                    lbl.Text = CompileNewsletter(Convert.ToInt32(ddlNewsletter.SelectedValue), NewsletterFormat.TEXT, DataConnectorInst.GetFirstSubscriber());

                    tbPreview.AddRow(new TextLabel("&nbsp"), lbl, new TextLabel("&nbsp"));

                    tbPreview.AddRow(new TextLabel("&nbsp"), new TextLabel("&nbsp"), new TextLabel("&nbsp"));

                    phPreview.Controls.Add(tbPreview);
                }
                else
                {
                    lbl.Text = MailHelpers.GetResourceString("ERR_NoPreviewPossible");
                    phPreview.Controls.Add(lbl);
                }
            }
            catch (Exception oEx)
            {
                ErrorMessage = oEx.Message;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Returns the names of all configured and running sharepoint servers in the farm
        /// or names of servers running the query and indexing sharepoint service
        /// </summary>
        /// <returns></returns>
        private List<string> GetServerNames()
        {
            // Collects the lowercased, trimmed names of farm servers for the license check.
            SPServerCollection spservercollection = SPFarm.Local.Servers;
            List<string> servers = new List<string>();

            foreach (SPServer server in spservercollection)
            {
                // Single-server and application-role servers are always included.
                if (server.Role == SPServerRole.SingleServer)
                {
                    servers.Add(server.Name.Trim().ToLower());
                }
                else if (server.Role == SPServerRole.Application)
                {
                    servers.Add(server.Name.Trim().ToLower());
                }
                else if (server.Role == SPServerRole.WebFrontEnd)
                {
                    foreach (SPServiceInstance service in server.ServiceInstances)
                    {
                        if (service.Roles != null && service.Roles.Count > 0)
                        {
                            servers.Add(server.Name.Trim().ToLower());
                            break;
                        }
                    }
                }
            }

            // Servers with any other role are left out. An empty list is returned if none match.
            return servers;
        }

        /// <summary>
        /// populate drop down list with Newsletters
        /// view mode = all or not sent, databind ddl
        /// </summary>
        private void FillNewsletterDropDown(DropDownList ddl, NewsletterViewMode viewMode)
        {
            // Cleared and re-enabled on each fill, so switching modes replaces the items rather
            // than appending to them.
            ddl.Items.Clear();
            ddl.Enabled = true;

            switch (viewMode)
            {
                case NewsletterViewMode.All:
                    foreach (SPListItem item in DataConnectorInst.GetItemsWithTypeLookup())
                    {
                        // Text is the HTML-decoded formatted title, because DropDownList encodes
                        // item text on render and would otherwise encode it twice. The value is
                        // the item ID that later handlers convert to an integer.
                        ddl.Items.Add(new ListItem(SPEncode.HtmlDecode(item.GetFormattedValue(SPBuiltInFieldName.Title)), item.ID.ToString()));
                    }
                    break;
                case NewsletterViewMode.NotSent:
                    foreach (SPListItem item in DataConnectorInst.GetUnsentNewsletters())
                    {
                        // Same item shape as the All branch, taken from the connector's unsent
                        // newsletters.
                        ddl.Items.Add(new ListItem(SPEncode.HtmlDecode(item.GetFormattedValue(SPBuiltInFieldName.Title)), item.ID.ToString()));
                    }
                    break;
            }

        }

        /// <summary>
        /// compile complete newsletter
        /// </summary>
        /// <param name="newsletterElementID">Common Element to send</param>
        /// <param name="format">format of the compiled newsletter</param>
        /// <param name="sampleSPListItem">subscriber used for the variables</param>
        private String CompileNewsletter(int newsletterElementID, NewsletterFormat format, SPListItem sampleSPListItem)
        {
            // Builds the preview as an HTML fragment: bold subject, body, optional footnote, then
            // placeholder and link-token replacement for the given subscriber.
            String newsletter = string.Empty;

            //Load Newsletterelement
            SPListItem newsletterItem = DataConnectorInst.GetNewsletterById(newsletterElementID);

            //Load Newslettertype of the Element
            SPListItem newsletterTypeItem = DataConnectorInst.GetNewsletterTypeOfItem(newsletterItem);
            // A newsletter needs a type, since the footnote, placeholders and unsubscribe link all
            // read from the type item.
            if (newsletterTypeItem == null)
            {
                throw new Exception(MailHelpers.GetResourceString("ERR_NewsletterWithoutType"));
            }

            // The subject goes in bold above the body in both formats, because the preview is
            // always shown as HTML.
            newsletter = newsletter + "<b>" + newsletterItem.GetFormattedValue("Subject") + "</b><br/><br/>";

            if (format == NewsletterFormat.TEXT)
            {
                newsletter += newsletterItem.GetFormattedValue("BodyTEXT");
                // Converts CRLF only; a lone LF stays as it is and does not break the line in the
                // HTML preview.
                newsletter = newsletter.Replace("\r\n", "<br/>");
            }
            else
            {
                // Only the HTML body is decoded, so that its markup renders as HTML; the other
                // values, placeholders included, stay encoded text.
                newsletter += HttpUtility.HtmlDecode(newsletterItem.GetFormattedValue("BodyHTML"));
            }

            // The footnote is optional; it is added only when the type list has that field.
            if (newsletterTypeItem.Fields.ContainsField("Footnote"))
            {
                newsletter = newsletter + @"<br/>" + newsletterTypeItem.GetFormattedValue("Footnote");
            }

            // search for variables and replace
            MatchCollection mc = Regex.Matches(newsletter, @"\[\w*\]");
            foreach (Match m in mc)
            {
                // String.Replace swaps every occurrence. When a token repeats, the later match
                // finds nothing left to replace, so each token is resolved once against the type,
                // newsletter and subscriber items.
                newsletter = newsletter.Replace(m.Value, MailHelpers.GetPlaceholderValue(m.Value, new SPListItem[] { newsletterTypeItem, newsletterItem, sampleSPListItem }));
            }

            // Text newsletters get bare edit and unsubscribe URLs. HTML newsletters get links with
            // localized captions. Both build on the subscription page URL and the sample
            // subscriber, and the unsubscribe link also carries the type's ID.
            if (format == NewsletterFormat.TEXT)
            {
                newsletter = newsletter.Replace(NewsletterMailer.EditSubscriptionLinkToken, MailHelpers.BuildEditUrl(SubscriptionWebPartPageURL, sampleSPListItem));
                newsletter = newsletter.Replace(NewsletterMailer.UnsubscribeLinkToken, MailHelpers.BuildUnsubscribeUrl(SubscriptionWebPartPageURL, sampleSPListItem, newsletterTypeItem.ID));
            }
            else
            {
                newsletter = newsletter.Replace(NewsletterMailer.EditSubscriptionLinkToken, MailHelpers.BuildEditLink(MailHelpers.GetResourceString("EditSubscription"), SubscriptionWebPartPageURL, sampleSPListItem));
                newsletter = newsletter.Replace(NewsletterMailer.UnsubscribeLinkToken, MailHelpers.BuildUnsubscribeLink(MailHelpers.GetResourceString("Unsubscribe"), SubscriptionWebPartPageURL, sampleSPListItem, newsletterTypeItem.ID));
            }

            return newsletter;
        }

        private void SendSubscribers(object ItemID)
        {
            try
            {
                // Lowest priority and a one-second pause before any list access in this thread.
                Thread.CurrentThread.Priority = ThreadPriority.Lowest;
                Thread.Sleep(1000);

                //typecast ItemID
                int NewsletterItemID = Convert.ToInt32(ItemID);

                //get list with subscribers
                SPListItemCollection newsletterSubscriber = DataConnectorInst.GetRecipients(NewsletterItemID);
                // An empty recipient collection is passed on as null rather than as an empty
                // collection.
                if (newsletterSubscriber.Count == 0)
                {
                    newsletterSubscriber = null;
                }

                // Full sending: the status mail setting comes from configuration and the last
                // argument is true. The test sending passes false for both.
                SendingInst.SendNewsletter(
                    NewsletterItemID,
                    newsletterSubscriber,
                    SendStatusyMail,
                    true);
            }
            catch (Exception oEx)
            {
                // Stored in the static field because the request that started the thread has
                // finished; the next render shows it.
                ErrorMessageSendingThread = oEx.Message;
            }

            // Runs after the catch, so the flag is cleared and the elevated web disposed whether
            // sending succeeded or failed.
            SendingThreadRunning = false;
            DataConnectorInst.DisposeElevatedWeb();
        }

        private void SendTestSubscribers()
        {
            try
            {
                // Reached only while the buttons are visible, so the value is a real item ID
                // rather than "-1".
                int NewsletterItemID = Convert.ToInt32(ddlNewsletter.SelectedValue);

                //new list
                IList<SPListItem> list = new List<SPListItem>();

                // create dynamic newsletter subscribers
                SPListItemCollection newsletterSubscribers = DataConnectorInst.GetTestSubscribers(NewsletterItemID);
                // Copied into a list so that the current user's items can be added alongside the
                // stored test subscribers.
                foreach (SPListItem testSubscriber in newsletterSubscribers)
                {
                    list.Add(testSubscriber);
                }

                // The current user gets one TEXT and one HTML copy, but only when signed in with a
                // valid email address; otherwise only the stored test subscribers receive it.
                if (SPWeb.CurrentUser != null &&
                    MailHelpers.IsValidEmail(SPWeb.CurrentUser.Email))
                {
                    // New subscriber items holding just Email and Format, used as recipients for
                    // this sending.
                    SPListItem itemText = DataConnectorInst.AddSubscriberItem();
                    itemText["Email"] = SPWeb.CurrentUser.Email;
                    itemText["Format"] = "TEXT";
                    list.Add(itemText);

                    SPListItem itemHtml = DataConnectorInst.AddSubscriberItem();
                    itemHtml["Email"] = SPWeb.CurrentUser.Email;
                    itemHtml["Format"] = "HTML";
                    list.Add(itemHtml);
                }

                // No status mail, and the last argument is false, unlike the full sending. Errors
                // surface in ErrorMessage for this request.
                SendingInst.SendNewsletter(
                    NewsletterItemID,
                    list,
                    false,
                    false);
            }
            catch (Exception oEx)
            {
                ErrorMessage = oEx.Message;
            }
        }


        #endregion
        #endregion
    }
}
