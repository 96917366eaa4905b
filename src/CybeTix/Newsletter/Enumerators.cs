namespace CybeTix.Newsletter
{
    /// <summary>
    /// The licensing versions of this solution.
    /// </summary>
    internal enum LicensingVersion
    {
        /// <summary>
        /// Zero is the default of an unset field, so any licence value that was never assigned
        /// reads as Undefined rather than as a real tier.
        /// </summary>
        Undefined = 0,
        Trial = 1,
        Standard = 2,
        Enterprise = 3
    }

    /// <summary>
    /// The loggable newsletter events.
    /// </summary>
    internal enum LogEvent
    {
        /// <summary>
        /// Values are explicit, so reordering or inserting members must keep existing numbers
        /// unchanged.
        /// </summary>
        SubscriberRegistered = 0,
        SubscriberVerified = 1,
        SubscriberEMailChanged = 2,
        SubscriberSubscribed = 3,
        SubscriberUnsubscribed = 4,
        CommandSendToSubscriber = 5,
        CommandSentToTestsubscriber = 6,
        NewsletterSent = 7
    }

    /// <summary>
    /// SharePoint objects
    /// </summary>
    public enum SPObject
    {
        /// <summary>
        /// No explicit values are given, so each member's number depends on its position.
        /// </summary>
        NewsletterList,
        NewslettertypeList,
        SubscriberList,
        LogList,
        NewslettertypeSubscriptionView,
        SubscriberSubscriptionView,
        SubscriptionLookupField,
        TypedeclarationLookupField,
        SendingsLookupField
    }

    /// <summary>
    /// Render mode for selections.
    /// </summary>
    public enum SelectionRenderMode
    {
        Checkbox = 0,
        DropDown = 1
    }
}
