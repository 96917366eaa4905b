/*
 * Manages the SharePoint lists behind a newsletter: subscribers, newsletter types, newsletters and
 * a log. Each list, and each of two subscription views, is found lazily through a chain of
 * fallbacks, created if none succeeds, and cached for the life of the instance;
 * identificationHandler is told whenever an object turns up by a fallback or is newly created.
 * Subscriber and newsletter lookups run as CAML queries, mostly against the same lists reopened
 * through an elevated web. Registration, form updates, verification, e-mail changes and deletions
 * change subscriber items and can write log items. EnsureSchema checks required columns and adds
 * the lookup fields, and the owner must call DisposeElevatedWeb when finished.
 */
using System.Linq;
using Microsoft.SharePoint;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Security;
using System.Web.UI.WebControls;
using CybeTix.Newsletter;
using System.Web.UI;
using System;
namespace Newsletter.Mailing
{
    /// <summary>
    /// Each instance is bound to one web and one SendingWebPart. The cached list and view fields
    /// are assigned only by their own getters and are never cleared, so an instance keeps using
    /// whatever it resolved first.
    /// </summary>
    internal class SubscriberManager
    {
        /// <summary>
        /// SendingWebPartWebEP compares the current user's login with this value; on a match no
        /// elevation is done.
        /// </summary>
        internal const string SystemLoginName = "SHAREPOINT\\system";
        /// <summary>
        /// These names serve as CAML field names, list titles and keys passed to
        /// MailHelpers.GetResourceString and CreateList. Several share a value: TitleColumnName,
        /// TitleField and TitleFieldName are all "Title", and NewsletterFieldName is used both as
        /// the newsletter list's name in NewsletterSPList and as a column of the log list.
        /// </summary>
        internal const string NewsletterListName = "Newsletter";
        internal const string TitleColumnName = "Title";
        internal const string SubjectColumnName = "Subject";
        internal const string SentDateColumn = "SentDate";
        internal const string BodyTextColumn = "BodyTEXT";
        internal const string BodyHtmlColumn = "BodyHTML";
        internal const string TextFormatValue = "TEXT";
        internal const string HtmlFormatValue = "HTML";
        internal const string AttachmentsColumn = "Attachments";
        internal const string SubscriberListName = "Subscriber";
        internal const string KeyColumn = "Key";
        internal const string VerifiedColumn = "Verified";
        internal const string FormatColumn = "Format";
        internal const string EmailColumn = "Email";
        internal const string TestSubscriberColumn = "TestSubscriber";
        internal const string LastNameColumn = "Lastname";
        internal const string FirstNameColumn = "Firstname";
        internal const string SharepointUserColumn = "SharepointUser";
        /// <summary>
        /// Has the same value as NewsletterTypeFieldName. That constant is the log column that
        /// WriteSendingLog and LogSubscriptionEventDetailed fill with the decoded type title.
        /// </summary>
        internal const string NewsletterTypeListName = "Newslettertype";
        internal const string TitleField = "Title";
        internal const string SubjectField = "Subject";
        internal const string SenderNameColumn = "SenderName";
        internal const string SenderEmailColumn = "SenderEmail";
        internal const string ShortDescriptionColumn = "ShortDescription";
        internal const string FootnoteColumn = "Footnote";
        internal const string PreselectionColumn = "Preselection";
        internal const string SendOnSubscriptionColumn = "SendOnSubscription";
        internal const string LogListName = "Log";
        internal const string CategoryColumn = "Category";
        internal const string EmailFieldName = "Email";
        internal const string TitleFieldName = "Title";
        internal const string NewsletterTypeFieldName = "Newslettertype";
        internal const string NewsletterFieldName = "Newsletter";
        internal const string AdditionalInfoColumn = "AdditionalInformation";
        internal const string CreatedColumn = "Created";
        internal const string IpAddressColumn = "IPAddress";
        internal const string SpUserColumn = "SPUser";
        /// <summary>
        /// Invoked with this manager and an SPObjectIdentification when a list or view is reached
        /// by a fallback or created, when a title match yields a different ID than the web part
        /// stores, or when EnsureSchema returns a lookup field. When it is null, no notification is
        /// made.
        /// </summary>
        internal ObjectIdentifiedHandler identificationHandler;
        private SPWeb web;
        private SendingWebPart sendingWebPart;
        /// <summary>
        /// Filled by SubscriberSPList on first access and reused afterwards. The other three list
        /// fields work the same way through their own properties.
        /// </summary>
        private SPList subscriberList;
        private SPList newsletterTypeList;
        private SPList newsletterList;
        private SPList logList;
        /// <summary>
        /// The web passed to the constructor, so it runs with the current user's rights. Lists are
        /// first located through it, and the EP properties then reopen them by ID through the
        /// elevated web.
        /// </summary>
        protected SPWeb SendingWebPartWeb
        {
            get
            {
                return web;
            }
        }
        /// <summary>
        /// Returns the same web opened under elevated privileges, so reads and writes succeed for
        /// users without rights on the lists. The SPSite opened in the delegate is kept with it, since
        /// disposing it would close the web, and both are released through DisposeElevatedWeb.
        /// </summary>
        protected SPWeb SendingWebPartWebEP
        {
            get
            {
                // The elevated web is built once per instance, and later calls return the same
                // object.
                if (elevatedWeb == null)
                {
                    // For the system account, elevation would add nothing, so the caller's web is
                    // reused and elevatedSite stays null.
                    if (web.CurrentUser.LoginName == SystemLoginName)
                    {
                        elevatedWeb = web;
                    }
                    else
                    {
                        // The site and web are constructed inside the delegate so they carry the
                        // elevated identity. Objects taken from SendingWebPartWeb outside the
                        // delegate would keep the current user's context, so only the IDs are read
                        // from them.
                        SPSecurity.RunWithElevatedPrivileges(
                            delegate()
                            {
                                elevatedSite = new SPSite(SendingWebPartWeb.Site.ID);
                                elevatedWeb = elevatedSite.OpenWeb(SendingWebPartWeb.ID);
                            }
                        );
                    }
                }
                return elevatedWeb;
            }
        }
        protected SendingWebPart SendingWebPart
        {
            get
            {
                return sendingWebPart;
            }
        }
        /// <summary>
        /// Resolution order: the title stored in the web part, then the ID stored in the web part,
        /// then the title returned by GetResourceString for "Subscriber", and finally a new list.
        /// For example, if an administrator renamed the list, the title lookup throws
        /// ArgumentException, the stored ID still finds the list, and the handler is notified so
        /// the new title can be recorded.
        /// </summary>
        protected SPList SubscriberSPList
        {
            get
            {
                if (subscriberList == null)
                {
                    try
                    {
                        subscriberList = SendingWebPartWeb.Lists[SendingWebPart.SubscriberSPListTitle];
                        // The title matched, but the ID differs from the stored one, so the list
                        // is a different one than recorded. The handler is told about the list now
                        // in use.
                        if (subscriberList.ID != SendingWebPart.SubscriberSPListID && identificationHandler != null)
                        {
                            identificationHandler(this, SubscriberSPListIdentification);
                        }
                    }
                    catch (ArgumentException)
                    {
                        try
                        {
                            // Reaching this point means the stored title is stale, so the handler
                            // is notified whenever the ID lookup succeeds.
                            subscriberList = SendingWebPartWeb.Lists[SendingWebPart.SubscriberSPListID];
                            if (identificationHandler != null)
                            {
                                identificationHandler(this, SubscriberSPListIdentification);
                            }
                        }
                        catch (ArgumentException)
                        {
                            try
                            {
                                // A list found under its default localized title is used without
                                // notifying the handler.
                                subscriberList = SendingWebPartWeb.Lists[MailHelpers.GetResourceString(SubscriberListName)];
                            }
                            catch (ArgumentException)
                            {
                                // Unsafe updates are allowed only around the creation so the write
                                // is accepted on requests without a form digest.
                                SendingWebPartWeb.AllowUnsafeUpdates = true;
                                subscriberList = CreateList(SendingWebPartWeb, SubscriberListName);
                                SendingWebPartWeb.AllowUnsafeUpdates = false;
                                if (identificationHandler != null)
                                {
                                    identificationHandler(this, SubscriberSPListIdentification);
                                }
                            }
                        }
                    }
                }
                return subscriberList;
            }
        }
        /// <summary>
        /// Built fresh on each call. It can be read from inside the SubscriberSPList getter because
        /// subscriberList is already assigned at that point, so the getter returns the cached list
        /// instead of recursing.
        /// </summary>
        internal SPObjectIdentification SubscriberSPListIdentification
        {
            get
            {
                return new SPObjectIdentification(SPObject.SubscriberList, SubscriberSPList.ID, SubscriberSPList.Title);
            }
        }
        /// <summary>
        /// Reopens the list by ID through the elevated web on every access, with no caching.
        /// Resolving the ID through SubscriberSPList means any fallback or creation happens first
        /// under the user's web.
        /// </summary>
        protected SPList SubscriberSPListEP
        {
            get
            {
                return this.SendingWebPartWebEP.Lists[SubscriberSPList.ID];
            }
        }
        /// <summary>
        /// Uses the same four-step resolution as SubscriberSPList: stored title, stored ID, default
        /// resource title, then creation from the "Newslettertype" template.
        /// </summary>
        protected SPList NewsletterTypeSPList
        {
            get
            {
                if (newsletterTypeList == null)
                {
                    try
                    {
                        newsletterTypeList = SendingWebPartWeb.Lists[SendingWebPart.NewsletterTypeSPListTitle];
                        if (newsletterTypeList.ID != SendingWebPart.NewsletterTypeSPListID && identificationHandler != null)
                        {
                            identificationHandler(this, NewslettertypeSPListIdentification);
                        }
                    }
                    catch (ArgumentException)
                    {
                        try
                        {
                            newsletterTypeList = SendingWebPartWeb.Lists[SendingWebPart.NewsletterTypeSPListID];
                            if (identificationHandler != null)
                            {
                                identificationHandler(this, NewslettertypeSPListIdentification);
                            }
                        }
                        catch (ArgumentException)
                        {
                            try
                            {
                                newsletterTypeList = SendingWebPartWeb.Lists[MailHelpers.GetResourceString(NewsletterTypeListName)];
                            }
                            catch (ArgumentException)
                            {
                                SendingWebPartWeb.AllowUnsafeUpdates = true;
                                newsletterTypeList = CreateList(SendingWebPartWeb, NewsletterTypeListName);
                                SendingWebPartWeb.AllowUnsafeUpdates = false;
                                if (identificationHandler != null)
                                {
                                    identificationHandler(this, NewslettertypeSPListIdentification);
                                }
                            }
                        }
                    }
                }
                return newsletterTypeList;
            }
        }
        internal SPObjectIdentification NewslettertypeSPListIdentification
        {
            get
            {
                return new SPObjectIdentification(SPObject.NewslettertypeList, NewsletterTypeSPList.ID, NewsletterTypeSPList.Title);
            }
        }
        protected SPList NewsletterTypeSPListEP
        {
            get
            {
                return this.SendingWebPartWebEP.Lists[NewsletterTypeSPList.ID];
            }
        }
        /// <summary>
        /// Same resolution chain. The default title and the template name both come from
        /// NewsletterFieldName.
        /// </summary>
        protected SPList NewsletterSPList
        {
            get
            {
                if (newsletterList == null)
                {
                    try
                    {
                        newsletterList = SendingWebPartWeb.Lists[SendingWebPart.NewsletterSPListTitle];
                        if (newsletterList.ID != SendingWebPart.NewsletterSPListID && identificationHandler != null)
                        {
                            identificationHandler(this, NewsletterSPListIdentification);
                        }
                    }
                    catch (ArgumentException)
                    {
                        try
                        {
                            newsletterList = SendingWebPartWeb.Lists[SendingWebPart.NewsletterSPListID];
                            if (identificationHandler != null)
                            {
                                identificationHandler(this, NewsletterSPListIdentification);
                            }
                        }
                        catch (ArgumentException)
                        {
                            try
                            {
                                newsletterList = SendingWebPartWeb.Lists[MailHelpers.GetResourceString(NewsletterFieldName)];
                            }
                            catch (ArgumentException)
                            {
                                SendingWebPartWeb.AllowUnsafeUpdates = true;
                                newsletterList = CreateList(SendingWebPartWeb, NewsletterFieldName);
                                SendingWebPartWeb.AllowUnsafeUpdates = false;
                                if (identificationHandler != null)
                                {
                                    identificationHandler(this, NewsletterSPListIdentification);
                                }
                            }
                        }
                    }
                }
                return newsletterList;
            }
        }
        internal SPObjectIdentification NewsletterSPListIdentification
        {
            get
            {
                return new SPObjectIdentification(SPObject.NewsletterList, NewsletterSPList.ID, NewsletterSPList.Title);
            }
        }
        protected SPList NewsletterSPListEP
        {
            get
            {
                return this.SendingWebPartWebEP.Lists[NewsletterSPList.ID];
            }
        }
        /// <summary>
        /// Same resolution chain. A newly created log list also gets its sending and subscription
        /// views, and unsafe updates stay on until both views are added, since adding a view is
        /// also a write.
        /// </summary>
        protected SPList LogSPList
        {
            get
            {
                if (logList == null)
                {
                    try
                    {
                        logList = SendingWebPartWeb.Lists[SendingWebPart.LogSPListTitle];
                        if (logList.ID != SendingWebPart.LogSPListID && identificationHandler != null)
                        {
                            identificationHandler(this, LogSPListIdentification);
                        }
                    }
                    catch (ArgumentException)
                    {
                        try
                        {
                            logList = SendingWebPartWeb.Lists[SendingWebPart.LogSPListID];
                            if (identificationHandler != null)
                            {
                                identificationHandler(this, LogSPListIdentification);
                            }
                        }
                        catch (ArgumentException)
                        {
                            try
                            {
                                logList = SendingWebPartWeb.Lists[MailHelpers.GetResourceString(LogListName)];
                            }
                            catch (ArgumentException)
                            {
                                SendingWebPartWeb.AllowUnsafeUpdates = true;
                                logList = CreateList(SendingWebPartWeb, LogListName);
                                CreateLoggingSendingView(logList);
                                CreateLoggingSubscriptionView(logList);
                                SendingWebPartWeb.AllowUnsafeUpdates = false;
                                if (identificationHandler != null)
                                {
                                    identificationHandler(this, LogSPListIdentification);
                                }
                            }
                        }
                    }
                }
                return logList;
            }
        }
        internal SPObjectIdentification LogSPListIdentification
        {
            get
            {
                return new SPObjectIdentification(SPObject.LogList, LogSPList.ID, LogSPList.Title);
            }
        }
        protected SPList LogSPListEP
        {
            get
            {
                return this.SendingWebPartWebEP.Lists[LogSPList.ID];
            }
        }
        /// <summary>
        /// Tries the view ID stored in the web part, then the view titled by the
        /// "DEFAULT_SubscriptionView" resource, and finally creates that view. Any exception counts
        /// as not found here, not only ArgumentException. NewsletterTypeSPListEP is reopened for
        /// each step, so ParentWeb is the elevated web.
        /// </summary>
        protected SPView NewslettertypeSubscriptionViewEP
        {
            get
            {
                if (newsletterTypeSubscriptionView == null)
                {
                    try
                    {
                        newsletterTypeSubscriptionView = NewsletterTypeSPListEP.Views[NewslettertypeSubscriptionViewID];
                    }
                    catch (Exception)
                    {
                        try
                        {
                            newsletterTypeSubscriptionView = NewsletterTypeSPListEP.Views[MailHelpers.GetResourceString("DEFAULT_SubscriptionView")];
                        }
                        catch (Exception)
                        {
                            NewsletterTypeSPListEP.ParentWeb.AllowUnsafeUpdates = true;
                            newsletterTypeSubscriptionView = CreateDefaultSubscriptionView(NewsletterTypeSPListEP);
                        }
                        // Placed after the inner try, so the handler hears about both the view
                        // found by title and the newly created view. A hit on the stored ID skips
                        // it.
                        if (identificationHandler != null)
                        {
                            identificationHandler(this, NewslettertypeSubscriptionViewIdentification);
                        }
                    }
                }
                return newsletterTypeSubscriptionView;
            }
        }
        internal SPObjectIdentification NewslettertypeSubscriptionViewIdentification
        {
            get
            {
                return new SPObjectIdentification(SPObject.NewslettertypeSubscriptionView, NewslettertypeSubscriptionViewEP.ID, NewslettertypeSubscriptionViewEP.Title);
            }
        }
        /// <summary>
        /// Mirrors NewslettertypeSubscriptionViewEP, but for the subscriber list and the view ID
        /// stored for subscribers.
        /// </summary>
        protected SPView SubscriberSubscriptionViewEP
        {
            get
            {
                if (subscriberSubscriptionView == null)
                {
                    try
                    {
                        subscriberSubscriptionView = SubscriberSPListEP.Views[SubscriberSubscriptionViewID];
                    }
                    catch (Exception)
                    {
                        try
                        {
                            subscriberSubscriptionView = SubscriberSPListEP.Views[MailHelpers.GetResourceString("DEFAULT_SubscriptionView")];
                        }
                        catch (Exception)
                        {
                            SubscriberSPListEP.ParentWeb.AllowUnsafeUpdates = true;
                            subscriberSubscriptionView = CreateDefaultSubscriptionView(SubscriberSPListEP);
                        }
                        if (identificationHandler != null)
                        {
                            identificationHandler(this, SubscriberSubscriptionViewIdentification);
                        }
                    }
                }
                return subscriberSubscriptionView;
            }
        }
        internal SPObjectIdentification SubscriberSubscriptionViewIdentification
        {
            get
            {
                return new SPObjectIdentification(SPObject.SubscriberSubscriptionView, SubscriberSubscriptionViewEP.ID, SubscriberSubscriptionViewEP.Title);
            }
        }
        /// <summary>
        /// This property and the four after it read the stored IDs from the web part on each access
        /// rather than caching them here.
        /// </summary>
        protected Guid SubscriptionLookupFieldID
        {
            get
            {
                return this.SendingWebPart.SubscriptionLookupFieldID;
            }
        }
        internal Guid SendingsLookupFieldID
        {
            get
            {
                return this.SendingWebPart.SendingsLookupFieldID;
            }
        }
        protected Guid TypedeclarationLookupFieldID
        {
            get
            {
                return this.SendingWebPart.TypedeclarationLookupFieldID;
            }
        }
        protected Guid NewslettertypeSubscriptionViewID
        {
            get
            {
                return this.SendingWebPart.NewslettertypeSubscriptionViewID;
            }
        }
        protected Guid SubscriberSubscriptionViewID
        {
            get
            {
                return this.SendingWebPart.SubscriberSubscriptionViewID;
            }
        }
        /// <summary>
        /// Only decides whether EnsureSchema validates the log list. Writing log items is gated
        /// separately by LogSending and LogSubscription.
        /// </summary>
        protected bool Logging
        {
            get
            {
                return this.SendingWebPart.Logging;
            }
        }
        /// <summary>
        /// Set only by SendingWebPartWebEP and released by DisposeElevatedWeb.
        /// </summary>
        private SPWeb elevatedWeb = null;
        private SPSite elevatedSite = null;
        /// <summary>
        /// Caches for the two subscription views, filled by their EP properties.
        /// </summary>
        private SPView newsletterTypeSubscriptionView = null;
        private SPView subscriberSubscriptionView = null;
        /// <summary>
        /// Unsafe updates are not enabled here; each method that saves switches the flag on around
        /// its own update.
        /// </summary>
        internal SubscriberManager(SPWeb web, SendingWebPart sendingWebPart)
        {
            // No list or web is touched here. Everything is resolved on first use.
            this.web = web;
            this.sendingWebPart = sendingWebPart;
        }
        /// <summary>
        /// Must be called by the owner once it is done. The elevated web and its site are created
        /// lazily and are not disposed anywhere else.
        /// </summary>
        internal void DisposeElevatedWeb()
        {
            // When the current user is the system account, elevatedWeb is the same object as the
            // web passed to the constructor, so that web is disposed here too.
            if (elevatedWeb != null)
            {
                elevatedWeb.Dispose();
            }
            if (elevatedSite != null)
            {
                elevatedSite.Dispose();
            }
        }
        /// <summary>
        /// Runs the query and returns the first row, or null if there are none. Which row comes
        /// first is set by the query's OrderBy, as in GetSendingSubscriptionsToSend, which sorts by
        /// SentDate descending to get the newest.
        /// </summary>
        private SPListItem GetFirstItem(SPList list, SPQuery query)
        {
            SPListItemCollection items = list.GetItems(query);
            if (items.Count > 0)
            {
                return items[0];
            }
            return null;
        }
        /// <summary>
        /// Returns a new, unsaved item in the list reached through the user's web. The caller has
        /// to set its fields and call Update.
        /// </summary>
        internal SPListItem AddSubscriberItem()
        {
            return this.SubscriberSPList.Items.Add();
        }
        /// <summary>
        /// Reads the typed default of the Email column through the elevated list.
        /// </summary>
        internal string GetDefaultEmail()
        {
            return SubscriberSPListEP.Fields.GetField(EmailColumn).DefaultValueTyped.ToString();
        }
        internal SPListItem FindSubscriberByKey(string key)
        {
            SPQuery query = new SPQuery();
            // SecurityElement.Escape turns XML-special characters into entities so the CAML stays
            // well-formed. For example, a key "a<b" is sent as "a&lt;b".
            query.Query = "<Where><Eq><FieldRef Name='Key'/><Value Type='Text'>" + SecurityElement.Escape(key) + "</Value></Eq></Where>";
            return GetFirstItem(SubscriberSPListEP, query);
        }
        internal SPListItem FindVerifiedSubscriberByUser(SPUser user)
        {
            if (user == null)
                return null;
            SPQuery query = new SPQuery();
            // LookupId='TRUE' compares the numeric user ID stored in SharepointUser instead of the
            // display name. The Boolean value 1 requires Verified to be set.
            query.Query = "<Where><And><Eq><FieldRef Name='SharepointUser' LookupId='TRUE'/><Value Type='User'>" + user.ID + "</Value></Eq><Eq><FieldRef Name='Verified'/><Value Type='Boolean'>1</Value></Eq></And></Where>";
            return GetFirstItem(SubscriberSPListEP, query);
        }
        internal SPListItem FindVerifiedSubscriberByKey(string key)
        {
            SPQuery query = new SPQuery();
            query.Query = "<Where><And><Eq><FieldRef Name='Verified'/><Value Type='Boolean'>1</Value></Eq><Eq><FieldRef Name='Key'/><Value Type='Text'>" + SecurityElement.Escape(key) + "</Value></Eq></And></Where>";
            // Unlike FindSubscriberByKey, this queries through the user's web, so it can return
            // only items the current user is allowed to read.
            return GetFirstItem(SubscriberSPList, query);
        }
        internal SPListItem FindVerifiedSubscriberByEmail(string email)
        {
            SPQuery query = new SPQuery();
            query.Query = "<Where><And><Eq><FieldRef Name='Email'/><Value Type='Text'>" + SecurityElement.Escape(email) + "</Value></Eq><Eq><FieldRef Name='Verified'/><Value Type='Boolean'>1</Value></Eq></And></Where>";

            return GetFirstItem(SubscriberSPList, query);
        }
        internal SPListItemCollection GetUnverifiedByEmail(string email)
        {
            SPQuery query = new SPQuery();
            // The counterpart of GetVerifiedByEmail. RegisterSubscriber uses it for unverified
            // registrations so an existing pending item for the address is reused.
            query.Query = "<Where><And><Eq><FieldRef Name='Email'/><Value Type='Text'>" + SecurityElement.Escape(email) + "</Value></Eq><Neq><FieldRef Name='Verified'/><Value Type='Boolean'>1</Value></Neq></And></Where>";
            return SubscriberSPListEP.GetItems(query);
        }
        internal SPListItemCollection GetSubscribersByEmail(string email)
        {
            SPQuery query = new SPQuery();
            // Matches the address whatever its Verified state. RegisterSubscriber uses this when
            // registering an already verified subscriber.
            query.Query = "<Where><Eq><FieldRef Name='Email'/><Value Type='Text'>" + SecurityElement.Escape(email) + "</Value></Eq></Where>";
            return SubscriberSPListEP.GetItems(query);
        }
        internal SPListItemCollection GetVerifiedByEmail(string email)
        {
            SPQuery query = new SPQuery();
            // VerifySubscriber uses this to find the verified items whose lookups it merges and
            // whose items it then deletes.
            query.Query = "<Where><And><Eq><FieldRef Name='Email'/><Value Type='Text'>" + SecurityElement.Escape(email) + "</Value></Eq><Eq><FieldRef Name='Verified'/><Value Type='Boolean'>1</Value></Eq></And></Where>";
            return SubscriberSPListEP.GetItems(query);
        }
        /// <summary>
        /// Builds three nested Ands, since a CAML And takes exactly two operands. BuildLookupFilter
        /// gets the newsletter's type lookups and an Eq template with {0} for the type ID. Then the
        /// subscriber must be verified, must not have this newsletter in Sendings, and must not be
        /// a test subscriber. For newsletter 7, a verified subscriber to its type is excluded once
        /// 7 appears in Sendings.
        /// </summary>
        internal SPListItemCollection GetRecipients(int NewsletterItemId)
        {
            SPListItem newsletter = GetNewsletterById(NewsletterItemId);
            SPQuery query = new SPQuery();
            query.Query = "<Where><And><And><And>" + MailHelpers.BuildLookupFilter(MailHelpers.ToLookupCollection(newsletter[TypedeclarationLookupFieldID]), "<Eq><FieldRef ID='{" + SubscriptionLookupFieldID.ToString() + "}' LookupId='TRUE'/><Value Type='int'>{0}</Value></Eq>") + "<Eq><FieldRef Name='Verified'/><Value Type='Boolean'>1</Value></Eq></And><Neq><FieldRef ID='{" + SendingsLookupFieldID.ToString() + "}' LookupId='TRUE'/><Value Type='int'>" + NewsletterItemId.ToString() + "</Value></Neq></And><Neq><FieldRef Name='TestSubscriber'/><Value Type='Boolean'>1</Value></Neq></And></Where>";
            return SubscriberSPListEP.GetItems(query);
        }
        /// <summary>
        /// Uses the same type filter plus TestSubscriber = 1, with no Verified or Sendings
        /// condition, so test subscribers match on every call. It runs through the user's web.
        /// </summary>
        internal SPListItemCollection GetTestSubscribers(int NewsletterItemId)
        {
            SPListItem newsletter = GetNewsletterById(NewsletterItemId);
            SPQuery query = new SPQuery();
            query.Query = "<Where><And>" + MailHelpers.BuildLookupFilter(MailHelpers.ToLookupCollection(newsletter[TypedeclarationLookupFieldID]), "<Eq><FieldRef ID='{" + SubscriptionLookupFieldID.ToString() + "}' LookupId='TRUE'/><Value Type='int'>{0}</Value></Eq>") + "<Eq><FieldRef Name='TestSubscriber'/><Value Type='Boolean'>1</Value></Eq></And></Where>";
            return SubscriberSPList.GetItems(query);
        }
        /// <summary>
        /// Walks the newsletter types in subscription-view order and appends the first view column
        /// of each type the subscriber has, followed by ", ". Subscriptions to types 2 and 5 titled
        /// "A" and "B" give "A, B, ", trimmed to "A, B". With no matches the string stays empty and
        /// is returned as is.
        /// </summary>
        internal string GetSubscriptionTitles(SPListItem subscriber)
        {
            string subscriptions = string.Empty;
            string Viewfieldname = GetViewFirstField();
            SPFieldLookupValueCollection subscriberSubscriptions = GetSubscriptionLookupValues(subscriber);
            foreach (SPListItem newslettertype in GetSubscriptionItems())
            {
                foreach (SPFieldLookupValue lookupValue in subscriberSubscriptions)
                {
                    if (lookupValue.LookupId == newslettertype.ID)
                    {
                        subscriptions += newslettertype.GetFormattedValue(Viewfieldname) + ", ";
                        break;
                    }
                }
            }
            if (subscriptions.Length > 2)
            {
                subscriptions = subscriptions.Substring(0, subscriptions.Length - 2);
            }
            return subscriptions;
        }
        /// <summary>
        /// ItemCount of the list as reached through the user's web.
        /// </summary>
        internal int GetSubscriberCount()
        {
            return this.SubscriberSPList.ItemCount;
        }
        /// <summary>
        /// Returns the first item of the list's item collection, or null when the count is zero.
        /// </summary>
        internal SPListItem GetFirstSubscriber()
        {
            if (GetSubscriberCount() > 0)
            {
                return this.SubscriberSPList.Items[0];
            }
            return null;
        }
        /// <summary>
        /// Delegates to MailHelpers.FieldExists with the list reached through the user's web.
        /// </summary>
        internal bool HasSubscriberField(string fieldName)
        {
            return MailHelpers.FieldExists(fieldName, SubscriberSPList);
        }
        /// <summary>
        /// Returns the newsletter type items whose ID appears in the newsletter's type lookup.
        /// BuildLookupFilter fills {0} with each lookup ID, compared as a Counter.
        /// </summary>
        internal SPListItemCollection GetNewsletterTypeItems(int Id)
        {
            SPListItem newsletter = GetNewsletterById(Id);
            SPQuery query = new SPQuery();
            query.Query = "<Where>" + MailHelpers.BuildLookupFilter(MailHelpers.ToLookupCollection(newsletter[TypedeclarationLookupFieldID]), "<Eq><FieldRef Name='ID'/><Value Type='Counter'>{0}</Value></Eq>") + "</Where>";
            return NewsletterTypeSPList.GetItems(query);
        }
        internal SPListItem FindNewsletterTypeByTitle(string Title)
        {
            SPQuery query = new SPQuery();
            query.Query = "<Where><Eq><FieldRef Name='Title'/><Value Type='Text'>" + SecurityElement.Escape(Title) + "</Value></Eq></Where>";
            return GetFirstItem(NewsletterTypeSPList, query);
        }
        /// <summary>
        /// Uses only the first value of the type lookup. GetNewsletterTypesOfItem covers every
        /// value.
        /// </summary>
        internal SPListItem GetNewsletterTypeOfItem(SPListItem Newsletter)
        {
            SPQuery query = new SPQuery();
            query.Query = "<Where><Eq><FieldRef Name='ID'/><Value Type='Counter'>" + MailHelpers.ToLookupCollection(Newsletter[TypedeclarationLookupFieldID])[0].LookupId + "</Value></Eq></Where>";
            return GetFirstItem(NewsletterTypeSPList, query);
        }
        /// <summary>
        /// Issues one query per lookup value. An ID no longer present in the type list adds a null
        /// entry, because GetFirstItem returns null.
        /// </summary>
        internal IList<SPListItem> GetNewsletterTypesOfItem(SPListItem Newsletter)
        {
            IList<SPListItem> list = new List<SPListItem>();
            foreach (SPFieldLookupValue lookupValue in MailHelpers.ToLookupCollection(Newsletter[TypedeclarationLookupFieldID]))
            {
                SPQuery query = new SPQuery();
                query.Query = "<Where><Eq><FieldRef Name='ID'/><Value Type='Counter'>" + lookupValue.LookupId + "</Value></Eq></Where>";
                list.Add(GetFirstItem(NewsletterTypeSPList, query));
            }
            return list;
        }
        /// <summary>
        /// Collects each formatted value once, keeping first-seen order across the subscription
        /// items. Types with values "X", "Y", "X" give ["X", "Y"]. Comparison is ordinary string
        /// equality, so it is case-sensitive.
        /// </summary>
        internal IList<string> GetDistinctFormattedValues(string fieldName)
        {
            IList<string> ret = new List<string>();
            foreach (SPListItem item in GetSubscriptionItems())
            {
                if (!ret.Contains(item.GetFormattedValue(fieldName)))
                {
                    ret.Add(item.GetFormattedValue(fieldName));
                }
            }
            return ret;
        }
        /// <summary>
        /// Only the view's Query text (filter, order, grouping) is copied. Row limit and view
        /// fields stay at SPQuery defaults. The items come through the elevated list.
        /// </summary>
        internal SPListItemCollection GetSubscriptionItems()
        {
            SPQuery query = new SPQuery();
            query.Query = NewslettertypeSubscriptionViewEP.Query;
            return NewsletterTypeSPListEP.GetItems(query);
        }
        /// <summary>
        /// Compares the displayed value, not the raw field value, with ordinary string equality.
        /// </summary>
        internal IList<SPListItem> GetItemsByFormattedValue(string Key, string Value)
        {
            SPListItemCollection items = GetSubscriptionItems();
            IList<SPListItem> matches = new List<SPListItem>();
            foreach (SPListItem item in items)
            {
                if (item.GetFormattedValue(Key) == Value)
                {
                    matches.Add(item);
                }
            }
            return matches;
        }
        /// <summary>
        /// The internal name of the subscription view's first column. GetSubscriptionTitles shows
        /// this column for each type.
        /// </summary>
        internal string GetViewFirstField()
        {
            return NewslettertypeSubscriptionViewEP.ViewFields[0];
        }
        internal SPView GetNewsletterTypeSubscriptionView()
        {
            return NewslettertypeSubscriptionViewEP;
        }
        /// <summary>
        /// Falls back to the internal name itself when no field with that name exists or the lookup
        /// fails for any other reason.
        /// </summary>
        internal string GetFieldTitle(string internalName)
        {
            try
            {
                return NewsletterTypeSPListEP.Fields.GetFieldByInternalName(internalName).Title;
            }
            catch (Exception)
            {
                return internalName;
            }
        }
        /// <summary>
        /// Scans the view's CAML for the first GroupBy element and returns the Name of the FieldRef
        /// that immediately follows it. For "&lt;GroupBy Collapse='TRUE'&gt;&lt;FieldRef
        /// Name='Category'/&gt;&lt;/GroupBy&gt;" the result is "Category". An empty view query, or
        /// no match, yields an empty string.
        /// </summary>
        internal string GetGroupByField()
        {
            string fieldname = string.Empty;
            string NewsletterTypeSPListEPViewQuery = GetNewsletterTypeSubscriptionView().Query;
            if (NewsletterTypeSPListEPViewQuery != string.Empty)
            {
                System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new System.IO.StringReader(NewsletterTypeSPListEPViewQuery));

                while (reader.Read())
                {
                    if ((reader.NodeType == System.Xml.XmlNodeType.Element) && (reader.Name == "GroupBy"))
                    {
                        // Moves from the GroupBy start tag to its next node, which has to be a
                        // FieldRef element to count.
                        reader.Read();
                        if ((reader.NodeType == System.Xml.XmlNodeType.Element) && (reader.Name == "FieldRef"))
                        {
                            fieldname = reader.GetAttribute("Name");
                            break;
                        }
                    }
                }
                reader.Close();
            }
            return fieldname;
        }
        /// <summary>
        /// Looks the type up through the user's web. GetNewsletterById, below, uses the elevated
        /// list.
        /// </summary>
        internal SPListItem GetNewsletterTypeById(int ItemID)
        {
            var query = new SPQuery();
            query.Query = "<Where><Eq><FieldRef Name='ID'/><Value Type='Counter'>" + ItemID + "</Value></Eq></Where>";
            return GetFirstItem(NewsletterTypeSPList, query);
        }
        internal SPListItem GetNewsletterById(int ItemID)
        {
            var query = new SPQuery();
            query.Query = "<Where><Eq><FieldRef Name='ID'/><Value Type='Counter'>" + ItemID + "</Value></Eq></Where>";
            return GetFirstItem(NewsletterSPListEP, query);
        }
        /// <summary>
        /// Returns newsletters whose type lookup is filled, read through the user's web.
        /// </summary>
        internal SPListItemCollection GetItemsWithTypeLookup()
        {
            SPQuery query = new SPQuery();
            query.Query = "<Where><IsNotNull><FieldRef ID='{" + this.TypedeclarationLookupFieldID.ToString() + "}' LookupId='TRUE'/></IsNotNull></Where>";
            return NewsletterSPList.GetItems(query);
        }
        /// <summary>
        /// Unsent means a type is set but SentDate is empty.
        /// </summary>
        internal SPListItemCollection GetUnsentNewsletters()
        {
            SPQuery query = new SPQuery();
            query.Query = "<Where><And><IsNotNull><FieldRef ID='{" + this.TypedeclarationLookupFieldID.ToString() + "}' LookupId='TRUE'/></IsNotNull><IsNull><FieldRef Name='SentDate'/></IsNull></And></Where>";
            return NewsletterSPList.GetItems(query);
        }
        /// <summary>
        /// Returns an empty list when the type list has no SendOnSubscription column. Otherwise,
        /// for each subscribed type flagged SendOnSubscription, it takes the newest sent newsletter
        /// of that type. Example: types 3 and 5 are subscribed, only 5 is flagged, and type 5's
        /// newest sent newsletter is 12. The result is [12] unless the subscriber's Sendings
        /// already contain 12.
        /// </summary>
        internal IList<SPListItem> GetSendingSubscriptionsToSend(SPListItem subscriber)
        {
            List<SPListItem> ret = new List<SPListItem>();
            // get all newslettertypes that are selected for automtic subscription
            if (this.NewsletterTypeSPList.Fields.ContainsField(SubscriberManager.SendOnSubscriptionColumn))
            {
                // Read once up front. The check before each add uses it to skip newsletters the
                // subscriber already received.
                SPFieldLookupValueCollection valuesSendings = MailHelpers.ToLookupCollection(subscriber[this.SendingsLookupFieldID]);
                IList<SPListItem> sendOnSubscriptionTypes = new List<SPListItem>();
                foreach (SPFieldLookupValue subscription in MailHelpers.ToLookupCollection(subscriber[this.SubscriptionLookupFieldID]))
                {
                    SPQuery query = new SPQuery();
                    query.Query = "<Where><And><Eq><FieldRef Name='ID'/><Value Type='Counter'>" + subscription.LookupId + "</Value></Eq><Eq><FieldRef Name='SendOnSubscription'/><Value Type='Boolean'>1</Value></Eq></And></Where>";
                    SPListItem newsletterType = GetFirstItem(NewsletterTypeSPListEP, query);
                    if (newsletterType != null)
                    {
                        sendOnSubscriptionTypes.Add(newsletterType);
                    }
                }
                foreach (SPListItem newsletterType in sendOnSubscriptionTypes)
                {
                    SPQuery query = new SPQuery();
                    // Sorting by SentDate descending makes GetFirstItem return the most recently
                    // sent newsletter of this type.
                    query.Query = "<Where><And><Eq><FieldRef ID='{" + this.TypedeclarationLookupFieldID.ToString() + "}' LookupId='TRUE'/><Value Type='int'>" + newsletterType.ID + "</Value></Eq><IsNotNull><FieldRef Name='SentDate'/></IsNotNull></And></Where><OrderBy><FieldRef Name=\"SentDate\" Ascending=\"FALSE\" /></OrderBy>";
                    SPListItem newsletter = GetFirstItem(NewsletterSPListEP, query);

                    //Only add the newsletter if it was already sent and the subscriber has not received it yet.
                    if (newsletter != null &&
                        !ret.Exists(nl => nl.ID == newsletter.ID) &&
                        !valuesSendings.Exists(fv => fv.LookupId == newsletter.ID))
                    {
                        // The check on ret keeps one newsletter from being added twice when it is
                        // the newest for more than one subscribed type.
                        ret.Add(newsletter);
                    }
                }
            }
            return ret;
        }
        /// <summary>
        /// Passes empty strings for email and Additional, which WriteSendingLog stores only for
        /// NewsletterSent.
        /// </summary>
        internal void LogSendingEventShort(LogEvent Event, SPUser User, string NewsletterTitle, string NewslettertypeTitle, string IPAddress)
        {
            LogSendingEventDetailed(Event, User, NewsletterTitle, NewslettertypeTitle, IPAddress, string.Empty, string.Empty);
        }
        /// <summary>
        /// A user is resolved only when exactly one lookup value is given. Zero or several values,
        /// or any failure in GetByID, leave User null, and the log then gets an empty login.
        /// </summary>
        internal void LogSendingEventForLookup(LogEvent Event, SPFieldLookupValueCollection Users, string NewsletterTitle, string NewslettertypeTitle, string IPAddress, string email, string Additional)
        {
            SPUser User = null;
            if (Users.Count == 1)
            {
                try
                {
                    User = SendingWebPartWeb.SiteUsers.GetByID(Convert.ToInt32(Users[0].LookupId));
                }
                catch (Exception)
                {
                }
            }
            LogSendingEventDetailed(Event, User, NewsletterTitle, NewslettertypeTitle, IPAddress, email, Additional);
        }
        /// <summary>
        /// The LogSending check here returns before the user's login is read. WriteSendingLog
        /// checks the same flag again for direct callers.
        /// </summary>
        internal void LogSendingEventDetailed(LogEvent Event, SPUser User, string NewsletterTitle, string NewslettertypeTitle, string IPAddress, string email, string Additional)
        {
            if (this.SendingWebPart.LogSending == false)
            {
                return;
            }
            string login = string.Empty;
            if (User != null)
            {
                login = User.LoginName;
            }
            WriteSendingLog(Event, login, NewsletterTitle, NewslettertypeTitle, IPAddress, email, Additional);
        }
        /// <summary>
        /// Supports three events. Email and Additional are stored only for NewsletterSent, and
        /// IPAddress only for the two command events. Type and newsletter titles, the sending
        /// category and the login are written for all three.
        /// </summary>
        internal void WriteSendingLog(LogEvent Event, string Login, string NewsletterTitle, string NewslettertypeTitle, string IPAddress, string email, string Additional)
        {
            if (this.SendingWebPart.LogSending == false)
            {
                return;
            }
            // Items.Add creates an unsaved item, and nothing reaches the list until Update.
            SPListItem newItem = LogSPListEP.Items.Add();
            switch (Event)
            {
                case LogEvent.NewsletterSent:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_NewsletterSent");
                    newItem[SubscriberManager.EmailFieldName] = email;
                    newItem[SubscriberManager.AdditionalInfoColumn] = Additional;
                    break;
                case LogEvent.CommandSendToSubscriber:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_CommandSendToSubscriber");
                    newItem[SubscriberManager.IpAddressColumn] = IPAddress;
                    break;
                case LogEvent.CommandSentToTestsubscriber:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_CommandSendToTestSubscriber");
                    newItem[SubscriberManager.IpAddressColumn] = IPAddress;
                    break;
                // Any other event, including the subscription events, returns here, so the added
                // item is never saved.
                default:
                    return;
            }
            // The titles arrive HTML-encoded from the page and are decoded so the log stores plain
            // text, for example "A &amp; B" becomes "A & B".
            newItem[SubscriberManager.NewsletterTypeFieldName] = System.Web.HttpUtility.HtmlDecode(NewslettertypeTitle);
            newItem[SubscriberManager.NewsletterFieldName] = System.Web.HttpUtility.HtmlDecode(NewsletterTitle);
            newItem[SubscriberManager.CategoryColumn] = MailHelpers.GetResourceString("LoggingCategorySending");
            newItem[SubscriberManager.SpUserColumn] = Login;
            // Unsafe updates are toggled on the item's own web, which is the elevated web behind
            // LogSPListEP.
            newItem.Web.AllowUnsafeUpdates = true;
            newItem.Update();
            newItem.Web.AllowUnsafeUpdates = false;
        }
        /// <summary>
        /// Logs with no type title and no Additional text, as used for registration and
        /// verification.
        /// </summary>
        internal void LogSubscriptionEventBasic(LogEvent Event, SPUser User, string email, string IPAddress)
        {
            LogSubscriptionEventDetailed(Event, User, email, IPAddress, string.Empty, string.Empty);
        }
        /// <summary>
        /// Adds only the type title, and still no Additional text.
        /// </summary>
        internal void LogSubscriptionEventShort(LogEvent Event, SPUser User, string email, string IPAddress, string NewslettertypeTitle)
        {
            LogSubscriptionEventDetailed(Event, User, email, IPAddress, NewslettertypeTitle, string.Empty);
        }
        /// <summary>
        /// Gated by LogSubscription. Category, IP address, email and login are written for every
        /// handled event. The type title and Additional are added for subscribe and unsubscribe,
        /// and Additional alone for an e-mail change. Callers pass the subscriber's format as
        /// Additional for subscribe and unsubscribe, and the old address for an e-mail change.
        /// </summary>
        internal void LogSubscriptionEventDetailed(LogEvent Event, SPUser User, string email, string IPAddress, string NewslettertypeTitle, string Additional)
        {
            if (this.SendingWebPart.LogSubscription == false)
            {
                return;
            }
            SPListItem newItem = LogSPListEP.Items.Add();
            string login = string.Empty;
            if (User != null)
            {
                login = User.LoginName;
            }
            switch (Event)
            {
                case LogEvent.SubscriberRegistered:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_SubscriberRegistered");
                    break;
                case LogEvent.SubscriberSubscribed:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_SubscriberSubscribed");
                    newItem[SubscriberManager.NewsletterTypeFieldName] = System.Web.HttpUtility.HtmlDecode(NewslettertypeTitle);
                    newItem[SubscriberManager.AdditionalInfoColumn] = Additional;
                    break;
                case LogEvent.SubscriberUnsubscribed:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_SubscriberUnsubscribed");
                    newItem[SubscriberManager.NewsletterTypeFieldName] = System.Web.HttpUtility.HtmlDecode(NewslettertypeTitle);
                    newItem[SubscriberManager.AdditionalInfoColumn] = Additional;
                    break;
                case LogEvent.SubscriberVerified:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_SubscriberVerified");
                    break;
                case LogEvent.SubscriberEMailChanged:
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("LOG_SubscriberEMailChanged");
                    newItem[SubscriberManager.AdditionalInfoColumn] = Additional;
                    break;
                // Unhandled events return before Update, so nothing is written.
                default:
                    return;
            }
            newItem[SubscriberManager.CategoryColumn] = MailHelpers.GetResourceString("LoggingCategorySubscription");
            newItem[SubscriberManager.IpAddressColumn] = IPAddress;
            newItem[SubscriberManager.EmailFieldName] = email;
            newItem[SubscriberManager.SpUserColumn] = login;
            newItem.Web.AllowUnsafeUpdates = true;
            newItem.Update();
            newItem.Web.AllowUnsafeUpdates = false;
        }
        /// <summary>
        /// Rebuilds the subscription lookup without the given type. Subscriptions [2, 5, 7] minus 5
        /// become [2, 7]. An ID that is not present still saves the unchanged values. An unknown
        /// key returns null and changes nothing. The item comes from the elevated list.
        /// </summary>
        internal SPListItem RemoveSubscriptionOfSubscriber(string Key, int NewsletterTypeID)
        {
            SPListItem subscriber = FindSubscriberByKey(Key);
            if (subscriber != null)
            {
                SPFieldLookupValueCollection remaining = new SPFieldLookupValueCollection();
                foreach (SPFieldLookupValue lookupValue in (SPFieldLookupValueCollection)subscriber[this.SubscriptionLookupFieldID])
                {
                    if (lookupValue.LookupId != NewsletterTypeID)
                    {
                        remaining.Add(lookupValue);
                    }
                }
                subscriber[this.SubscriptionLookupFieldID] = remaining;
                subscriber.Web.AllowUnsafeUpdates = true;
                subscriber.Update();
                subscriber.Web.AllowUnsafeUpdates = false;

            }
            return subscriber;
        }
        /// <summary>
        /// Does nothing when no subscriber has the key. The lookup and deletion go through the
        /// elevated list.
        /// </summary>
        internal void DeleteSubscriber(string Key)
        {
            SPListItem subscriber = FindSubscriberByKey(Key);
            if (subscriber != null)
            {
                subscriber.Web.AllowUnsafeUpdates = true;
                subscriber.Delete();
                subscriber.Web.AllowUnsafeUpdates = false;
            }
        }
        /// <summary>
        /// Merges every other verified item with the same address into this one, marks it verified,
        /// saves it, and only then deletes the merged items so their values are stored first.
        /// Example: pending item 10 with subscriptions [2], and verified item 4 with subscriptions
        /// [3] and sendings [8]. Item 10 ends with [2, 3] and [8], and item 4 is deleted.
        /// </summary>
        internal SPListItem VerifySubscriber(SPListItem subscriber, SPUser user, string IPAddress, bool suppressEmail)
        {
            if (subscriber == null)
                return null;
            IList<SPListItem> verifiedSubscribers = new List<SPListItem>();

            SPListItemCollection foundSubscribers = GetVerifiedByEmail(subscriber["Email"].ToString());
            IList<SPField> commonFields = new List<SPField>();
            // Field objects from the list reached through the user's web. MergeLookupFields uses
            // only their type and Id to read and write the items.
            commonFields.Add(SubscriberSPList.Fields[this.SendingsLookupFieldID]);
            commonFields.Add(SubscriberSPList.Fields[this.SubscriptionLookupFieldID]);

            foreach (SPListItem foundSubscriber in foundSubscribers)
            {
                if (foundSubscriber.ID != subscriber.ID)
                {
                    MergeLookupFields(foundSubscriber, subscriber, commonFields);
                    verifiedSubscribers.Add(foundSubscriber);
                }
            }
            subscriber[SubscriberManager.VerifiedColumn] = true;
            subscriber.Web.AllowUnsafeUpdates = true;
            subscriber.Update();

            // The count includes the subscriber itself if it was already verified, so re-verifying
            // an address writes no SubscriberVerified log.
            if (foundSubscribers.Count == 0 && !suppressEmail)
            {
                LogSubscriptionEventBasic(LogEvent.SubscriberVerified, user, subscriber.GetFormattedValue(SubscriberManager.EmailFieldName), IPAddress);
            }

            foreach (SPListItem verifiedSubscriber in verifiedSubscribers)
            {
                // These deletions run while unsafe updates are still on. The flag is reset only
                // after the loop.
                verifiedSubscriber.Delete();
            }
            subscriber.Web.AllowUnsafeUpdates = false;
            return subscriber;
        }

        /// <summary>
        /// For each lookup field, adds the values of from that To lacks, keeping To's existing
        /// ones. Each side is parsed from its string form, so an empty field becomes an empty
        /// collection. Non-lookup fields are skipped, and To is not saved here.
        /// </summary>
        internal void MergeLookupFields(SPListItem from, SPListItem To, IList<SPField> commonFields)
        {
            if (from != null && To != null && commonFields.Count > 0)
            {
                foreach (SPField commonField in commonFields)
                {
                    if (commonField is SPFieldLookup)
                    {
                        SPFieldLookupValueCollection valuesTo = new SPFieldLookupValueCollection(Convert.ToString(To[commonField.Id]));
                        SPFieldLookupValueCollection valuesFrom = new SPFieldLookupValueCollection(Convert.ToString(from[commonField.Id]));
                        foreach (SPFieldLookupValue valueFrom in valuesFrom)
                        {
                            if (!valuesTo.Contains(valueFrom))
                            {
                                valuesTo.Add(valueFrom);
                            }
                        }
                        To[commonField.Id] = valuesTo;
                    }
                }
            }
        }
        /// <summary>
        /// Needs both keys to exist; otherwise it returns null and changes nothing. Order: copy the
        /// old item's sendings to the new item, log the change with the old address as Additional,
        /// log subscription differences, then verify the new item with logging suppressed. That
        /// verification saves the copied sendings. The old item is deleted last.
        /// </summary>
        internal SPListItem ChangeSubscriberEmail(string OldKey, string NewKey, SPUser user, string IPAddress)
        {
            SPListItem oldSubscriber = FindSubscriberByKey(OldKey);
            SPListItem newSubscriber = FindSubscriberByKey(NewKey);
            if (oldSubscriber != null && newSubscriber != null)
            {
                CopySendings(oldSubscriber, newSubscriber);
                LogSubscriptionEventDetailed(LogEvent.SubscriberEMailChanged, user, newSubscriber.GetFormattedValue(SubscriberManager.EmailFieldName), IPAddress, string.Empty, oldSubscriber.GetFormattedValue(SubscriberManager.EmailFieldName));

                LogSubscriptionDifferences(oldSubscriber, newSubscriber, user, IPAddress);
                VerifySubscriber(newSubscriber, user, IPAddress, true);
                DeleteSubscriber(OldKey);
                return newSubscriber;
            }
            return null;
        }
        /// <summary>
        /// The email parameter is used only for the log entry here. The old address is read before
        /// the form values are copied in, so the log shows both addresses.
        /// </summary>
        internal SPListItem UpdateSubscriberFromForm(SPListItem subscriber, SPUser user, string email, string IPAddress
            , System.Collections.Hashtable hashTextBox, ListItemCollection CheckboxlistItems
            , bool logEmailChange)
        {
            if (subscriber == null)
                return null;
            // Log changes in e-mail address
            if (logEmailChange)
            {
                LogSubscriptionEventDetailed(LogEvent.SubscriberEMailChanged
                    , user
                    , email
                    , IPAddress
                    , string.Empty
                    , subscriber.GetFormattedValue("Email"));
            }

            // Keys are internal field names. Text boxes are trimmed, drop-downs give their
            // selected value, and other control types are ignored.
            foreach (System.Collections.DictionaryEntry entry in hashTextBox)
            {
                if (entry.Value is TextBox)
                {
                    subscriber[entry.Key.ToString()] = ((TextBox)entry.Value).Text.Trim();
                }
                else if (entry.Value is DropDownList)
                {
                    subscriber[entry.Key.ToString()] = ((DropDownList)entry.Value).SelectedValue;
                }

            }
            // An empty subscription field starts from an empty collection, so every checked box
            // then counts as a new subscription.
            SPFieldLookupValueCollection values = (SPFieldLookupValueCollection)subscriber[this.SubscriptionLookupFieldID] ?? new SPFieldLookupValueCollection();
            // Diffs the checkbox list against current subscriptions. A present type left unchecked
            // is removed and logged as unsubscribed. A checked type not yet present is added and
            // logged as subscribed. Example: current [2, 5], checked {5, 9} gives [5, 9].
            foreach (ListItem item in CheckboxlistItems)
            {
                bool found = false;
                foreach (SPFieldLookupValue lookupValue in values)
                {
                    // item.Value must parse as an integer ID; otherwise Convert throws
                    // FormatException.
                    if (lookupValue.LookupId == Convert.ToInt32(item.Value))
                    {
                        found = true;
                        if (!item.Selected)
                        {
                            values.Remove(lookupValue);
                            LogSubscriptionEventDetailed(LogEvent.SubscriberUnsubscribed
                                , user
                                , subscriber.GetFormattedValue(SubscriberManager.EmailFieldName)
                                , IPAddress, item.Text
                                , subscriber.GetFormattedValue(SubscriberManager.FormatColumn));
                        }
                        // Leaving the inner loop right after Remove avoids continuing an
                        // enumeration of a list that was just modified, which would throw.
                        break;
                    }
                }
                if (item.Selected && !found)
                {
                    values.Add(new SPFieldLookupValue(Convert.ToInt32(item.Value), item.Text));
                    LogSubscriptionEventDetailed(LogEvent.SubscriberSubscribed
                        , user
                        , subscriber.GetFormattedValue(SubscriberManager.EmailFieldName)
                        , IPAddress
                        , item.Text
                        , subscriber.GetFormattedValue(SubscriberManager.FormatColumn));
                }
            }
            subscriber[this.SubscriptionLookupFieldID] = values;
            subscriber.Web.AllowUnsafeUpdates = true;
            subscriber.Update();

            subscriber.Web.AllowUnsafeUpdates = false;
            return subscriber;
        }
        /// <summary>
        /// Reuses the first existing item for the address or adds a new one, and always assigns a
        /// new random key. The subscription lookup is replaced outright by the checked types,
        /// unlike UpdateSubscriberFromForm, which diffs. A Registered log is written only for a new
        /// item when email is not suppressed.
        /// </summary>
        internal SPListItem RegisterSubscriber(
            SPUser user, string email
            , string IPAddress
            , System.Collections.Hashtable hashTextBox
            , ListItemCollection CheckboxlistItems
            , bool verified, bool suppressEmail)
        {
            SPListItemCollection foundSubscribers;
            if (verified)
            {
                // For a verified registration, any item with the address, verified or not, is
                // picked up, so a pending item is upgraded instead of duplicated.
                foundSubscribers = GetSubscribersByEmail(email);
            }
            else
            {
                foundSubscribers = GetUnverifiedByEmail(email);
            }

            SPListItem newsubscriber;
            if (foundSubscribers.Count == 0)
            {
                newsubscriber = SubscriberSPListEP.Items.Add();
                if (!suppressEmail)
                {
                    LogSubscriptionEventBasic(LogEvent.SubscriberRegistered, user, email, IPAddress);
                }
            }
            else
            {
                // Newly subscribed / newly verified subscribers should only have one pending subscription
                newsubscriber = foundSubscribers[0];
            }
            newsubscriber[SubscriberManager.VerifiedColumn] = verified;
            // Regenerated even for a reused item, so a key handed out earlier no longer finds it.
            newsubscriber[SubscriberManager.KeyColumn] = MailHelpers.CreateRandomKey();
            if (user != null)
            {
                newsubscriber[SubscriberManager.SharepointUserColumn] = user;
            }
            foreach (System.Collections.DictionaryEntry entry in hashTextBox)
            {
                if (entry.Value is TextBox)
                {
                    newsubscriber[entry.Key.ToString()] = ((TextBox)entry.Value).Text.Trim();
                }
                else if (entry.Value is DropDownList)
                {
                    newsubscriber[entry.Key.ToString()] = ((DropDownList)entry.Value).SelectedValue;
                }
            }

            // Set after the form fields, so this address overrides any "Email" value copied from
            // hashTextBox.
            newsubscriber["Email"] = email;

            // Starts empty, so a reused item loses any subscriptions that are not checked now.
            SPFieldLookupValueCollection values = new SPFieldLookupValueCollection();
            foreach (ListItem item in CheckboxlistItems)
            {
                if (item.Selected)
                {
                    values.Add(new SPFieldLookupValue(Convert.ToInt32(item.Value), item.Text));

                    if (!suppressEmail)
                    {
                        // Uses the item's Format value, or the column's default when that is
                        // empty. If the default cannot be read, the empty string is logged.
                        string Format = newsubscriber.GetFormattedValue(SubscriberManager.FormatColumn);
                        if (Format == string.Empty)
                        {
                            try
                            {
                                Format = this.SubscriberSPList.Fields.GetFieldByInternalName(SubscriberManager.FormatColumn).DefaultValue;
                            }
                            catch { }
                        }
                        LogSubscriptionEventDetailed(LogEvent.SubscriberSubscribed, user, email, IPAddress, item.Text, Format);
                    }
                }
            }
            newsubscriber[this.SubscriptionLookupFieldID] = values;
            newsubscriber.Web.AllowUnsafeUpdates = true;
            newsubscriber.Update();
            newsubscriber.Web.AllowUnsafeUpdates = false;
            return newsubscriber;
        }
        /// <summary>
        /// Passes null for verified, so the Verified column is left as the lookup and the form set
        /// it.
        /// </summary>
        internal SPListItem FindOrCreateSubscription(SubscriptionWebPart.Mode SubscribeContext
            , System.Collections.Hashtable hashTextBox
            , CheckBoxList CheckboxlistNewslettertypes
            , string userKey)
        {
            return FindOrCreateSubscriptionVerified(SubscribeContext, hashTextBox, CheckboxlistNewslettertypes, userKey, null);
        }
        /// <summary>
        /// hashTextBox must hold a TextBox under "Email". In Subscription mode it looks for an
        /// unverified item with that address. Otherwise it needs a verified item with the address
        /// and userKey. This method queries and saves through the user's web, and writes no log
        /// entries.
        /// </summary>
        internal SPListItem FindOrCreateSubscriptionVerified(SubscriptionWebPart.Mode SubscribeContext
            , System.Collections.Hashtable hashTextBox
            , CheckBoxList CheckboxlistNewslettertypes
            , string userKey, bool? verified)
        {
            SPQuery query = new SPQuery();
            SPListItemCollection foundSubscribers;
            SPListItem newsubscriber;
            TextBox tbEmail = (TextBox)hashTextBox["Email"];
            if (SubscribeContext == SubscriptionWebPart.Mode.Subscription)
            {
                query.Query = "<Where><And><Eq><FieldRef Name='Email'/><Value Type='Text'>" + SecurityElement.Escape(tbEmail.Text) + "</Value></Eq><Eq><FieldRef Name='Verified'/><Value Type='Boolean'>0</Value></Eq></And></Where>";
            }
            else
            {
                query.Query = "<Where><And><And><Eq><FieldRef Name='Email'/><Value Type='Text'>" + SecurityElement.Escape(tbEmail.Text) + "</Value></Eq><Eq><FieldRef Name='Verified'/><Value Type='Boolean'>1</Value></Eq></And><Eq><FieldRef Name='Key'/><Value Type='Text'>" + SecurityElement.Escape(userKey) + "</Value></Eq></And></Where>";
            }
            foundSubscribers = SubscriberSPList.GetItems(query);
            if (foundSubscribers.Count == 0)
            {
                newsubscriber = SubscriberSPList.Items.Add();
                // consider new subscribers to be not verified.
                newsubscriber[SubscriberManager.VerifiedColumn] = "FALSE";
                newsubscriber[SubscriberManager.KeyColumn] = MailHelpers.CreateRandomKey();
            }
            else
            {
                // Newly subscribed / newly verified subscribers should only have one pending subscription
                newsubscriber = foundSubscribers[0];
                // In Subscription mode an existing pending item is reset to unverified with a new
                // key. In other modes the found verified item keeps both.
                if (SubscribeContext == SubscriptionWebPart.Mode.Subscription)
                {
                    newsubscriber[SubscriberManager.VerifiedColumn] = "FALSE";
                    newsubscriber[SubscriberManager.KeyColumn] = MailHelpers.CreateRandomKey();
                }
            }
            foreach (System.Collections.DictionaryEntry entry in hashTextBox)
            {
                if (entry.Value is TextBox)
                {
                    newsubscriber[entry.Key.ToString()] = ((TextBox)entry.Value).Text.Trim();
                }
                else if (entry.Value is DropDownList)
                {
                    newsubscriber[entry.Key.ToString()] = ((DropDownList)entry.Value).SelectedValue;
                }
            }
            // Only an explicit true forces Verified. With null or false, whatever the earlier
            // steps and the form set is kept.
            if (verified == true)
            {
                newsubscriber[SubscriberManager.VerifiedColumn] = true;
            }

            SPFieldLookupValueCollection values;

            if (newsubscriber[this.SubscriptionLookupFieldID] != null)
            {
                values = (SPFieldLookupValueCollection)newsubscriber[this.SubscriptionLookupFieldID];
            }
            else
            {
                values = new SPFieldLookupValueCollection();
            }

            // The same diff as in UpdateSubscriberFromForm: present and unchecked is removed,
            // absent and checked is added, with break right after Remove so enumeration stops
            // there.
            foreach (ListItem item in CheckboxlistNewslettertypes.Items)
            {
                bool found = false;
                foreach (SPFieldLookupValue lookupValue in values)
                {
                    if (lookupValue.LookupId == Convert.ToInt32(item.Value))
                    {
                        found = true;
                        if (!item.Selected)
                        {
                            values.Remove(lookupValue);
                        }
                        break;
                    }
                }

                if (item.Selected && !found)
                {
                    values.Add(new SPFieldLookupValue(Convert.ToInt32(item.Value), item.Text));
                }
            }
            newsubscriber[this.SubscriptionLookupFieldID] = values;
            newsubscriber.Web.AllowUnsafeUpdates = true;
            newsubscriber.Update();
            newsubscriber.Web.AllowUnsafeUpdates = false;
            return newsubscriber;
        }
        /// <summary>
        /// Replaces the destination's sendings outright and does not save. ChangeSubscriberEmail
        /// relies on VerifySubscriber to call Update.
        /// </summary>
        internal void CopySendings(SPListItem source, SPListItem destination)
        {
            destination[this.SendingsLookupFieldID] = source[this.SendingsLookupFieldID];
        }
        /// <summary>
        /// Uses two passes over lookup IDs. Old [1, 2] and new [2, 3] log an unsubscribe for 1 and
        /// a subscribe for 3. Type titles come from the stored LookupValue. Email and format come
        /// from the new subscriber. A missing field counts as empty.
        /// </summary>
        internal void LogSubscriptionDifferences(SPListItem oldSubscriber, SPListItem newSubscriber, SPUser user, string IPAddress)
        {
            SPFieldLookupValueCollection oldSubscriptions = (SPFieldLookupValueCollection)oldSubscriber[this.SubscriptionLookupFieldID] ?? new SPFieldLookupValueCollection();
            SPFieldLookupValueCollection newSubscriptions = (SPFieldLookupValueCollection)newSubscriber[this.SubscriptionLookupFieldID] ?? new SPFieldLookupValueCollection();
            foreach (SPFieldLookupValue oldSubscription in oldSubscriptions)
            {
                bool found = false;
                foreach (SPFieldLookupValue newSubscription in newSubscriptions)
                {
                    if (oldSubscription.LookupId == newSubscription.LookupId)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    LogSubscriptionEventDetailed(LogEvent.SubscriberUnsubscribed
                        , user
                        , newSubscriber.GetFormattedValue(SubscriberManager.EmailFieldName)
                        , IPAddress, oldSubscription.LookupValue
                        , newSubscriber.GetFormattedValue(SubscriberManager.FormatColumn));
                }
            }

            foreach (SPFieldLookupValue newSubscription in newSubscriptions)
            {
                bool found = false;
                foreach (SPFieldLookupValue oldSubscription in oldSubscriptions)
                {
                    if (newSubscription.LookupId == oldSubscription.LookupId)
                    {
                        found = true;
                        break;
                    }
                }

                if (!found)
                {
                    LogSubscriptionEventDetailed(LogEvent.SubscriberSubscribed
                        , user
                        , newSubscriber.GetFormattedValue(SubscriberManager.EmailFieldName)
                        , IPAddress, newSubscription.LookupValue
                        , newSubscriber.GetFormattedValue(SubscriberManager.FormatColumn));
                }
            }
        }
        /// <summary>
        /// Maps each column of the subscriber subscription view to its field on the list reached
        /// through the user's web. ValidateSubscriberFields uses the result to see whether a field
        /// is shown.
        /// </summary>
        internal IList<SPField> GetSubscriberViewFields()
        {
            IList<SPField> subscriberFields = new List<SPField>();
            foreach (string fieldname in this.SubscriberSubscriptionViewEP.ViewFields)
            {
                subscriberFields.Add(this.SubscriberSPList.Fields.GetField(fieldname));
            }
            return subscriberFields;
        }
        /// <summary>
        /// Same mapping for the newsletter type subscription view.
        /// </summary>
        internal IList<SPField> GetNewsletterTypeViewFields()
        {
            IList<SPField> NewsletterTypeFields = new List<SPField>();
            foreach (string fieldname in this.NewslettertypeSubscriptionViewEP.ViewFields)
            {
                NewsletterTypeFields.Add(this.NewsletterTypeSPList.Fields.GetField(fieldname));
            }
            return NewsletterTypeFields;
        }
        /// <summary>
        /// A direct cast, so an item with no subscriptions gives null.
        /// </summary>
        internal SPFieldLookupValueCollection GetSubscriptionLookupValues(SPListItem Subscriber)
        {
            return (SPFieldLookupValueCollection)Subscriber[this.SubscriptionLookupFieldID];
        }
        /// <summary>
        /// True only for the Verified and Key internal names.
        /// </summary>
        internal static bool IsKeyField(SPField field)
        {
            switch (field.InternalName)
            {
                case SubscriberManager.VerifiedColumn:
                case SubscriberManager.KeyColumn:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Tries the title listName, then listName(1), listName(2) and so on. The first missing
        /// title throws ArgumentException, which ends the search and leaves name and defaultTitle
        /// at that candidate. Example: "Log" exists and "Log(1)" does not, so the list is added as
        /// "Log(1)" and retitled with the localized title plus "(1)". The template is looked up
        /// under listName.
        /// </summary>
        internal static SPList CreateList(SPWeb epw, string listName)
        {
            SPList list;
            string title = MailHelpers.GetResourceString(listName);
            string defaultTitle = title;
            string name = listName;

            try
            {
                list = epw.Lists[name];
                int i = 1;
                while (i < 100)
                {
                    name = string.Format("{0}({1})", listName, i);
                    defaultTitle = string.Format("{0}({1})", title, i);
                    list = epw.Lists[name];
                    i++;
                }
            }
            catch (ArgumentException) { }

            SPListTemplate template;
            try
            {
                template = epw.ListTemplates[listName];
            }
            catch
            {
                // Any failure to find the template becomes an Exception with the
                // ERR_TemplateNotFound message formatted with listName.
                throw new Exception(string.Format(MailHelpers.GetResourceString("ERR_TemplateNotFound"), listName));
            }

            // The list is added under the plain name, then given the localized title and shown on
            // Quick Launch.
            Guid newId = epw.Lists.Add(name, "", template);
            list = epw.Lists[newId];
            list.OnQuickLaunch = true;
            list.Title = defaultTitle;
            list.Update();

            return list;
        }
        /// <summary>
        /// Reads the newsletterTypeList field directly, so NewsletterTypeSPList must have been
        /// accessed first. Adds one default type from resource strings only when the list is empty.
        /// </summary>
        internal void EnsureNewsletterTypeDefaults()
        {
            if (newsletterTypeList.ItemCount == 0)
            {
                newsletterTypeList.ParentWeb.AllowUnsafeUpdates = true;
                SPListItem standardnewslettertype = newsletterTypeList.Items.Add();
                standardnewslettertype[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("FIELD_NewslettertypeTitle_DEFAULT1");
                standardnewslettertype[SubscriberManager.SenderNameColumn] = MailHelpers.GetResourceString("FIELD_NewslettertypeSenderName_DEFAULT1");
                standardnewslettertype[SubscriberManager.SenderEmailColumn] = MailHelpers.GetResourceString("FIELD_NewslettertypeSenderEmail_DEFAULT1");
                standardnewslettertype.Update();
                newsletterTypeList.ParentWeb.AllowUnsafeUpdates = false;
            }
        }
        /// <summary>
        /// Also uses the cached newsletterList field, so NewsletterSPList must have been resolved
        /// first. It seeds one sample newsletter only when the list is empty and a type with the
        /// default title exists. Running EnsureNewsletterTypeDefaults first supplies that type.
        /// </summary>
        internal void EnsureNewsletterDefaults()
        {
            newsletterList.ParentWeb.AllowUnsafeUpdates = true;
            SPListItem StandardNewslettertype = FindNewsletterTypeByTitle(MailHelpers.GetResourceString("FIELD_NewslettertypeTitle_DEFAULT1"));
            if (StandardNewslettertype != null)
            {
                if (newsletterList.ItemCount == 0)
                {
                    SPListItem newItem = newsletterList.Items.Add();
                    newItem[SubscriberManager.TitleColumnName] = MailHelpers.GetResourceString("FIELD_NewsletterTitle_DEFAULT1");
                    newItem[SubscriberManager.SubjectField] = MailHelpers.GetResourceString("FIELD_NewsletterSubject_DEFAULT1");
                    newItem[SubscriberManager.BodyTextColumn] = MailHelpers.GetResourceString("FIELD_NewsletterBodytext_DEFAULT1");
                    newItem[SubscriberManager.BodyHtmlColumn] = MailHelpers.GetResourceString("FIELD_NewsletterBodyhtml_DEFAULT1");
                    // The single-valued type lookup is set from the type's integer ID.
                    newItem[this.TypedeclarationLookupFieldID] = StandardNewslettertype.ID;
                    newItem.Update();
                }
            }
            NewsletterSPList.Update();
            newsletterList.ParentWeb.AllowUnsafeUpdates = false;
        }
        /// <summary>
        /// Returns item IDs in the collection's order.
        /// </summary>
        internal static IList<int> GetItemIds(SPListItemCollection items)
        {
            IList<int> newsletterItemIDList = new List<int>();
            foreach (SPListItem item in items)
            {
                newsletterItemIDList.Add(item.ID);
            }
            return newsletterItemIDList;
        }
        /// <summary>
        /// Subscriber lookups are multi-valued and optional, hence false for required and true for
        /// multiple values.
        /// </summary>
        internal static SPField EnsureLookupField(SPList list, SPList targetLookupList, Guid lookupFieldId, string title, string showFieldInternalName)
        {
            return EnsureLookupFieldWithOptions(list, targetLookupList, lookupFieldId, title, showFieldInternalName, false, true);
        }
        /// <summary>
        /// Returns null when the field with lookupFieldId already points at the target list.
        /// Otherwise it reuses the last lookup field in the list that points at the target, or
        /// creates one. A non-null result means the stored ID was not confirmed, and EnsureSchema
        /// reports it to the handler.
        /// </summary>
        internal static SPField EnsureLookupFieldWithOptions(SPList list, SPList targetLookupList, Guid lookupFieldId, string title, string showFieldInternalName, bool required, bool AllowMultipleValues)
        {
            SPFieldLookup ret = null;
            try
            {
                ret = (SPFieldLookup)list.Fields[lookupFieldId];
                // IndexOf > 0 accepts the target ID anywhere after the first character, which fits
                // a LookupList stored as a braced GUID string.
                if (ret.LookupList.IndexOf(targetLookupList.ID.ToString(), StringComparison.OrdinalIgnoreCase) > 0)
                {
                    return null;
                }
                ret = null;
            }
            catch (ArgumentException) { }
            foreach (SPField fieldItem in list.Fields)
            {
                if (fieldItem is SPFieldLookup)
                {
                    if (((SPFieldLookup)fieldItem).LookupList.IndexOf(targetLookupList.ID.ToString(), StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        ret = (SPFieldLookup)fieldItem;
                    }
                }
            }
            if (ret == null)
            {
                list.ParentWeb.AllowUnsafeUpdates = true;
                // AddLookup names the new field after the target list's GUID string, so the field
                // is fetched back under that name before its title and options are set.
                list.Fields.AddLookup(targetLookupList.ID.ToString(), targetLookupList.ID, false);
                ret = (SPFieldLookup)list.Fields[targetLookupList.ID.ToString()];
                ret.LookupField = showFieldInternalName;
                ret.Title = title;
                ret.AllowMultipleValues = AllowMultipleValues;
                ret.Required = required;
                ret.Update();
            }
            return ret;
        }
        /// <summary>
        /// Copies the default view's columns into a view with no query, a row limit of 100, paging
        /// on, and without making it the default view.
        /// </summary>
        internal static SPView CreateDefaultSubscriptionView(SPList epl)
        {
            var viewFields = new StringCollection();
            foreach (string fieldInternalname in epl.DefaultView.ViewFields)
            {
                viewFields.Add(fieldInternalname);
            }
            return epl.Views.Add(MailHelpers.GetResourceString("DEFAULT_SubscriptionView"), viewFields, string.Empty, 100, true, false);
        }
        /// <summary>
        /// Shows newest entries first, grouped by event title and then newsletter, collapsed, up to
        /// 100 groups. Its filters use the same "LoggingCategorySending" resource that
        /// WriteSendingLog writes into Category, so the two must stay in step. Rows whose SPUser
        /// equals the test-subscriber resource text are excluded.
        /// </summary>
        internal static SPView CreateLoggingSendingView(SPList epl)
        {
            var viewFields = new StringCollection();
            viewFields.Add(SubscriberManager.CreatedColumn);
            viewFields.Add(SubscriberManager.SpUserColumn);
            viewFields.Add(SubscriberManager.EmailFieldName);
            viewFields.Add(SubscriberManager.AdditionalInfoColumn);
            var ViewQuery = "<OrderBy>"
                + "<FieldRef Name=\"Created\" Ascending=\"FALSE\" />"
                + "</OrderBy>"
                + "<GroupBy Collapse=\"TRUE\" GroupLimit=\"100\"><FieldRef Name=\"Title\"/><FieldRef Name=\"Newsletter\"/></GroupBy>"
                + "<Where><And>"
                + "<Eq>"
                    + "<FieldRef Name=\"Category\"/>"
                    + "<Value Type=\"Text\">" + MailHelpers.GetResourceString("LoggingCategorySending") + "</Value>"
                + "</Eq>"
                + "<Neq>"
                    + "<FieldRef Name=\"SPUser\"/>"
                    + "<Value Type=\"Text\">" + MailHelpers.GetResourceString("FIELD_SubscriberTestSubscriber") + "</Value>"
                + "</Neq>"
                + "</And>"
            + "</Where>";

            return epl.Views.Add(MailHelpers.GetResourceString("LoggingSendingView"), viewFields, ViewQuery, 100, true, false);
        }
        /// <summary>
        /// Same layout, grouped only by event title and filtered to the
        /// "LoggingCategorySubscription" category that LogSubscriptionEventDetailed writes.
        /// </summary>
        internal static SPView CreateLoggingSubscriptionView(SPList epl)
        {
            var viewFields = new StringCollection();
            viewFields.Add(SubscriberManager.CreatedColumn);
            viewFields.Add(SubscriberManager.SpUserColumn);
            viewFields.Add(SubscriberManager.EmailFieldName);
            viewFields.Add(SubscriberManager.NewsletterTypeFieldName);
            viewFields.Add(SubscriberManager.AdditionalInfoColumn);
            var viewQuery = "<OrderBy>"
                + "<FieldRef Name=\"Created\" Ascending=\"FALSE\" />"
                + "</OrderBy>"
                + "<GroupBy Collapse=\"TRUE\" GroupLimit=\"100\"><FieldRef Name=\"Title\"/></GroupBy>"
                + "<Where>"
                + "<Eq>"
                + "<FieldRef Name=\"Category\"/>"
                + "<Value Type=\"Text\">" + MailHelpers.GetResourceString("LoggingCategorySubscription") + "</Value>"
                + "</Eq>"
            + "</Where>";

            return epl.Views.Add(MailHelpers.GetResourceString("LoggingSubscriptionView"), viewFields, viewQuery, 100, true, false);
        }
        /// <summary>
        /// First pass: all six columns must exist, else FieldNotFoundException. Second pass: only
        /// Email and Format are checked further; continue skips the rest. Each must be Required
        /// and, if not shown in the subscriber subscription view, must have a non-empty default.
        /// Example: Format is required and hidden, with default "HTML", so it passes; with no
        /// default it throws MissingDefaultException.
        /// </summary>
        internal void ValidateSubscriberFields()
        {
            SPFieldCollection fc = SubscriberSPList.Fields;
            foreach (string requiredField in new string[] { SubscriberManager.EmailColumn, SubscriberManager.FormatColumn, SubscriberManager.KeyColumn, SubscriberManager.VerifiedColumn, SubscriberManager.TestSubscriberColumn, SubscriberManager.SharepointUserColumn })
            {
                if (!fc.ContainsField(requiredField))
                {
                    throw new SubscriberErrors.FieldNotFoundException(SubscriberSPList.Title, requiredField);
                }
            }

            IList<SPField> viewFields = GetSubscriberViewFields();
            foreach (string mandatoryField in new string[] { SubscriberManager.EmailColumn, SubscriberManager.FormatColumn, SubscriberManager.KeyColumn, SubscriberManager.VerifiedColumn, SubscriberManager.TestSubscriberColumn, SubscriberManager.SharepointUserColumn })
            {
                SPField field = fc.GetField(mandatoryField);
                switch (mandatoryField)
                {
                    case SubscriberManager.EmailColumn:
                    case SubscriberManager.FormatColumn:
                        if (!field.Required)
                        {
                            throw new SubscriberErrors.FieldValidationException(SubscriberSPList.Title, mandatoryField, "Required", "true");
                        }
                        break;
                    default:
                        continue;
                }
                bool fieldIsInView = viewFields.Contains(field);
                if (!fieldIsInView &&
                    (field.DefaultValueTyped == null || field.DefaultValueTyped.ToString() == string.Empty))
                {
                    throw new SubscriberErrors.MissingDefaultException(SubscriberSPList.Title, mandatoryField);
                }
            }
        }
        /// <summary>
        /// The three columns must exist and each must be marked Required.
        /// </summary>
        internal void ValidateNewsletterTypeFields()
        {
            SPFieldCollection fc = NewsletterTypeSPList.Fields;
            foreach (string requiredField in new string[] { SubscriberManager.TitleField, SubscriberManager.SenderEmailColumn, SubscriberManager.SenderNameColumn })
            {
                if (!fc.ContainsField(requiredField))
                {
                    throw new SubscriberErrors.FieldNotFoundException(NewsletterTypeSPList.Title, requiredField);
                }
            }

            foreach (string mandatoryField in new string[] { SubscriberManager.TitleField, SubscriberManager.SenderEmailColumn, SubscriberManager.SenderNameColumn })
            {
                SPField field = fc.GetField(mandatoryField);
                switch (mandatoryField)
                {
                    case SubscriberManager.TitleField:
                    case SubscriberManager.SenderEmailColumn:
                    case SubscriberManager.SenderNameColumn:
                        if (!field.Required)
                        {
                            throw new SubscriberErrors.FieldValidationException(NewsletterTypeSPList.Title, mandatoryField, "Required", "true");
                        }
                        break;
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// All five columns must exist, but only Subject must be Required. The type lookup is
        /// fetched by ID, which throws if it is absent, so EnsureSchema calls this only after
        /// ensuring that field.
        /// </summary>
        internal void ValidateNewsletterFields()
        {
            SPFieldCollection fc = NewsletterSPList.Fields;
            foreach (string requiredField in new string[] { SubscriberManager.SubjectField, SubscriberManager.BodyTextColumn, SubscriberManager.BodyHtmlColumn, SubscriberManager.SentDateColumn, SubscriberManager.TitleColumnName })
            {
                if (!fc.ContainsField(requiredField))
                {
                    throw new SubscriberErrors.FieldNotFoundException(NewsletterSPList.Title, requiredField);
                }
            }
            foreach (string mandatoryField in new string[] { SubscriberManager.SubjectField, SubscriberManager.BodyTextColumn, SubscriberManager.BodyHtmlColumn, SubscriberManager.SentDateColumn, SubscriberManager.TitleColumnName })
            {
                SPField field = fc.GetField(mandatoryField);
                switch (mandatoryField)
                {
                    case SubscriberManager.SubjectField:
                        if (!field.Required)
                        {
                            throw new SubscriberErrors.FieldValidationException(NewsletterSPList.Title, mandatoryField, "Required", "true");
                        }
                        break;
                    default:
                        break;
                }
            }
            SPField Typedeclaration = fc[this.TypedeclarationLookupFieldID];
            if (!Typedeclaration.Required)
            {
                throw new SubscriberErrors.FieldValidationException(this.NewsletterSPList.Title, MailHelpers.GetResourceString("FIELD_NewsletterTypedeclaration"), "Required", "true");
            }
        }

        /// <summary>
        /// Checks existence only. "Title" appears twice through two constants, which does no harm.
        /// </summary>
        internal void ValidateLogFields()
        {
            SPFieldCollection fc = LogSPList.Fields;
            // Check existence of required fields
            foreach (string requiredField in new string[] { SubscriberManager.CategoryColumn, SubscriberManager.TitleFieldName, SubscriberManager.TitleColumnName, SubscriberManager.NewsletterFieldName, SubscriberManager.NewsletterTypeFieldName, SubscriberManager.AdditionalInfoColumn, SubscriberManager.IpAddressColumn, SubscriberManager.SpUserColumn })
            {
                if (!fc.ContainsField(requiredField))
                {
                    throw new SubscriberErrors.FieldNotFoundException(LogSPList.Title, requiredField);
                }
            }
        }
        /// <summary>
        /// Order matters. The subscriber and type lists are validated first. Then it ensures the
        /// subscriber-to-type Subscriptions lookup and the required, single-valued type lookup on
        /// newsletters, and validates the newsletter list. Then it adds the
        /// subscriber-to-newsletter Sendings lookup, and finally checks the log list only when
        /// Logging is on. A validation exception stops the sequence, leaving later lookups
        /// unensured.
        /// </summary>
        internal void EnsureSchema()
        {
            ValidateSubscriberFields();
            ValidateNewsletterTypeFields();
            SPField lookupField = EnsureLookupField(
                SubscriberSPList
                , NewsletterTypeSPList
                , this.SubscriptionLookupFieldID
                , MailHelpers.GetResourceString("FIELD_SubscriberSubscriptions")
                , "Title");
            if (lookupField != null && this.identificationHandler != null)
            {
                identificationHandler(this, new SPObjectIdentification(SPObject.SubscriptionLookupField, lookupField.Id, lookupField.Title));
            }
            lookupField = EnsureLookupFieldWithOptions(
                NewsletterSPList
                , this.NewsletterTypeSPList
                , this.TypedeclarationLookupFieldID
                , MailHelpers.GetResourceString("FIELD_NewsletterTypedeclaration")
                , "Title"
                , true
                , false);
            if (lookupField != null && this.identificationHandler != null)
            {
                identificationHandler(this, new SPObjectIdentification(SPObject.TypedeclarationLookupField, lookupField.Id, lookupField.Title));
            }
            ValidateNewsletterFields();
            lookupField = EnsureLookupField(SubscriberSPList, NewsletterSPList, this.SendingsLookupFieldID, MailHelpers.GetResourceString("FIELD_SubscriberSendings"), "Title");
            if (lookupField != null && this.identificationHandler != null)
            {
                identificationHandler(this, new SPObjectIdentification(SPObject.SendingsLookupField, lookupField.Id, lookupField.Title));
            }
            if (this.Logging)
            {
                ValidateLogFields();
            }
        }
    }
}
