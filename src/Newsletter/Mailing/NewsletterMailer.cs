/*
 * Sends newsletters, activation mails and subscription mails over SMTP, and a status mail to the
 * current user. SendNewsletter first checks the trial limit, the newsletter, its type and the
 * sender address. It then resolves shared placeholders once and, for each subscriber, fills
 * subscriber fields and links, sends the mail, records the sending on the subscriber item and
 * writes a log entry. The constructor sets all shared state: web, subscriber manager, SMTP server,
 * webpart url for links and site url for absolute links.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using Microsoft.SharePoint;
using CybeTix.Newsletter;

namespace Newsletter.Mailing
{
	/// sends newsletters, activation, subscription and status mails
	class  NewsletterMailer
	{
		#region Constants

		/// <summary>
		/// In trial mode, SendNewsletter refuses to send once the stored subscriber count reaches
		/// this value.
		/// </summary>
		internal const int MaxTrialSubscribers = 25;
		/// <summary>
		/// These tokens match the placeholder pattern. When no item has such a field, the lookup
		/// returns the token unchanged, so it stays in the body until the link replacement below.
		/// </summary>
		internal const string ActivationLinkToken = "[ActivationLink]";
		internal const string EditSubscriptionLinkToken = "[EditSubscriptionLink]";
		internal const string NewLineToken = "[NewLine]";
		internal const string SubscriptionsListToken = "[SubscriptionsList]";
		internal const string UnsubscribeLinkToken = "[UnsubscribeLink]";

		#endregion

		private SubscriberManager _dataConnector;
		private string _smtpServer;
		private SPWeb _web;
		private string _webPartUrl;
		private string _siteUrl;
		/// <summary>
		/// Overwritten by the constructor.
		/// </summary>
		private LicensingVersion _licensingVersion = LicensingVersion.Trial;

		protected SubscriberManager DataConnectorInst
		{
			get { return _dataConnector; }
		}

		/// Constructor
		internal NewsletterMailer(SPWeb web, SubscriberManager dataConnector, string smtpServer, string webPartUrl, LicensingVersion licensingVersion, string siteUrl)
		{
			_web = web;
			_dataConnector = dataConnector;
			_smtpServer = smtpServer;
			_webPartUrl = webPartUrl;
			_licensingVersion = licensingVersion;
			_siteUrl = siteUrl;
		}

		#region Methods

		/// sends the newsletter with the given id to the given subscribers
		internal void SendNewsletter(int newsletterId, IEnumerable subscribers, bool sendStatusMail, bool isFinalSending)
		{
			// The start time and sentCount feed the optional status mail at the end.
			DateTime startTime = DateTime.Now;
			int sentCount = 0;

			if (_licensingVersion == LicensingVersion.Trial && DataConnectorInst.GetSubscriberCount() >= MaxTrialSubscribers)
				throw new Exception(string.Format(MailHelpers.GetResourceString("ERR_MaxNumberSubscriberReached"), MaxTrialSubscribers));

			SPListItem newsletter = DataConnectorInst.GetNewsletterById(newsletterId);
			if (newsletter == null)
				throw new Exception(MailHelpers.GetResourceString("ERR_NewsletterNotFound"));

			SPListItem newsletterType = DataConnectorInst.GetNewsletterTypeOfItem(newsletter);
			if (newsletterType == null)
				throw new Exception(MailHelpers.GetResourceString("ERR_NewsletterWithoutType"));

			// Assumes at least one type. For example, types A and B give "A, B, ", and the
			// Substring cuts that to "A, B".
			IList<SPListItem> newsletterTypes = DataConnectorInst.GetNewsletterTypesOfItem(newsletter);
			string typeTitles = string.Empty;
			foreach (SPListItem type in newsletterTypes)
				typeTitles = typeTitles + type.GetFormattedValue("Title") + ", ";
			typeTitles = typeTitles.Substring(0, typeTitles.Length - 2);

			if (!MailHelpers.IsValidEmail(newsletterType.GetFormattedValue("SenderEmail")))
				throw new Exception(string.Format(MailHelpers.GetResourceString("ERR_NotValidSenderEmail"), DataConnectorInst.NewsletterSPListIdentification.Title));

			// With null subscribers no mail is sent, but the SentDate stamp and the status mail
			// still run, with a count of 0.
			if (subscribers != null)
			{
				string textBody = HttpUtility.HtmlDecode(newsletter.GetFormattedValue("BodyTEXT"));
				string htmlBody = HttpUtility.HtmlDecode(newsletter.GetFormattedValue("BodyHTML"));
				// make relative links absolute
				htmlBody = htmlBody.Replace("<a href=\"/", "<a href=\"" + _siteUrl + "/");
				// For example, src="/img.png" becomes src="" followed by _siteUrl and "/img.png",
				// so images load outside the site.
				htmlBody = htmlBody.Replace("src=\"/", "src=\"" + _siteUrl + "/");
				string subject = HttpUtility.HtmlDecode(newsletter.GetFormattedValue("Subject"));

				// The footnote is added only when the type item's fields include it, as a new line
				// in text and after a br tag in HTML.
				if (newsletterType.Fields.ContainsField("Footnote"))
				{
					textBody = textBody + "\r\n" + newsletterType.GetFormattedValue("Footnote");
					htmlBody = htmlBody + "<br>" + newsletterType.GetFormattedValue("Footnote");
				}

				// collect the placeholders of both bodies with their values from newsletter type and newsletter
				Hashtable placeholders = new Hashtable();
				ArrayList subscriberPlaceholders = new ArrayList();
				// Only word characters count here, and the Hashtable keeps each placeholder once
				// across both bodies. The lookup tries the newsletter type first, then the
				// newsletter.
				foreach (Match m in Regex.Matches(textBody, @"\[\w*\]"))
				{
					if (!placeholders.ContainsKey(m.Value))
						placeholders.Add(m.Value, MailHelpers.GetPlaceholderValue(m.Value, newsletterType, newsletter));
				}
				foreach (Match m in Regex.Matches(htmlBody, @"\[\w*\]"))
				{
					if (!placeholders.ContainsKey(m.Value))
						placeholders.Add(m.Value, MailHelpers.GetPlaceholderValue(m.Value, newsletterType, newsletter));
				}

				// unresolved placeholders that name a subscriber field are filled per subscriber
				foreach (DictionaryEntry entry in placeholders)
				{
					// A value equal to its key means no item had the field. Resolved values go
					// into both shared bodies. Unresolved names that are not subscriber fields,
					// such as the link tokens, stay for later steps.
					if (entry.Key.ToString() != entry.Value.ToString())
					{
						textBody = textBody.Replace(entry.Key.ToString(), entry.Value.ToString());
						htmlBody = htmlBody.Replace(entry.Key.ToString(), entry.Value.ToString());
					}
					else if (DataConnectorInst.HasSubscriberField(entry.Key.ToString()))
					{
						subscriberPlaceholders.Add(entry.Key);
					}
				}

				// One message, with attachments loaded once, is reused for every subscriber. To is
				// cleared and Body reassigned from the shared template on each pass, so one
				// subscriber's values never reach the next.
				MailMessage message = new MailMessage();
				message.BodyEncoding = Encoding.UTF8;
				message.From = new MailAddress(newsletterType.GetFormattedValue("SenderEmail"), newsletterType.GetFormattedValue("SenderName"));
				foreach (string attachmentName in newsletter.Attachments)
				{
					// The attachment url is the item's attachment folder prefix plus the file
					// name.
					SPFile file = _web.GetFile(newsletter.Attachments.UrlPrefix + attachmentName);
					message.Attachments.Add(new Attachment(file.OpenBinaryStream(), file.Name));
				}

				SmtpClient smtpClient = new SmtpClient(_smtpServer);
				foreach (SPListItem subscriber in subscribers)
				{
					message.To.Clear();
					message.To.Add(new MailAddress(subscriber.GetFormattedValue("Email")));
					// The subject is resolved per subscriber, from type, newsletter and subscriber
					// in that order, and its NewLine tokens become CRLF.
					message.Subject = MailHelpers.ReplacePlaceholders(subject, newsletterType, newsletter, subscriber);

					// Only the exact value "TEXT" selects the text body. Any other format,
					// including empty, gets HTML.
					bool isText = subscriber.GetFormattedValue("Format") == "TEXT";
					if (isText)
					{
						message.Body = textBody;
						message.IsBodyHtml = false;
					}
					else
					{
						message.Body = htmlBody;
						message.IsBodyHtml = true;
					}

					foreach (string placeholder in subscriberPlaceholders)
						message.Body = message.Body.Replace(placeholder, MailHelpers.GetPlaceholderValue(placeholder, subscriber));

					// Text mails get bare urls, and HTML mails get anchors with resource texts.
					// The unsubscribe link carries the newsletter type's ID, not the newsletter's.
					if (isText)
					{
						message.Body = message.Body.Replace(EditSubscriptionLinkToken, MailHelpers.BuildEditUrl(_webPartUrl, subscriber));
						message.Body = message.Body.Replace(UnsubscribeLinkToken, MailHelpers.BuildUnsubscribeUrl(_webPartUrl, subscriber, newsletterType.ID));
					}
					else
					{
						message.Body = message.Body.Replace(EditSubscriptionLinkToken, MailHelpers.BuildEditLink(MailHelpers.GetResourceString("EditSubscription"), _webPartUrl, subscriber));
						message.Body = message.Body.Replace(UnsubscribeLinkToken, MailHelpers.BuildUnsubscribeLink(MailHelpers.GetResourceString("Unsubscribe"), _webPartUrl, subscriber, newsletterType.ID));
					}

					// If Send throws, the exception leaves the method, so the remaining
					// subscribers, the SentDate stamp and the status mail are skipped.
					smtpClient.Send(message);
					sentCount++;

					// remember the sending at the subscriber
					SPFieldLookupValueCollection sendings = (SPFieldLookupValueCollection)subscriber[DataConnectorInst.SendingsLookupFieldID];
					// A stored subscriber without sendings yet starts an empty collection. The
					// editor's own copies are new items (ID 0); they have no value and are not saved.
					if (sendings == null && subscriber.ID > 0)
						sendings = new SPFieldLookupValueCollection();
					// Each sending adds a lookup to the newsletter id, shown by its raw Subject,
					// and saves the subscriber item.
					if (sendings != null)
					{
						subscriber.Web.AllowUnsafeUpdates = true;
						sendings.Add(new SPFieldLookupValue(newsletterId, newsletter["Subject"].ToString()));
						subscriber[DataConnectorInst.SendingsLookupFieldID] = sendings;
						subscriber.Update();
					}

					// Test sendings are logged under the test-subscriber label. Final sendings to
					// subscribers linked to site users are logged per user, and all others with an
					// empty user.
					if (!isFinalSending)
					{
						DataConnectorInst.WriteSendingLog(LogEvent.NewsletterSent, MailHelpers.GetResourceString("FIELD_SubscriberTestSubscriber"), newsletter.GetFormattedValue("Title"), typeTitles, string.Empty, subscriber.GetFormattedValue("Email"), subscriber.GetFormattedValue("Format"));
					}
					else if (subscriber["SharepointUser"] != null)
					{
						// The value is turned into a string and parsed back into a lookup
						// collection.
						SPFieldLookupValueCollection sharepointUsers = MailHelpers.ToLookupCollection(subscriber["SharepointUser"].ToString());
						DataConnectorInst.LogSendingEventForLookup(LogEvent.NewsletterSent, sharepointUsers, newsletter.GetFormattedValue("Title"), typeTitles, string.Empty, subscriber.GetFormattedValue("Email"), subscriber.GetFormattedValue("Format"));
					}
					else
					{
						DataConnectorInst.WriteSendingLog(LogEvent.NewsletterSent, string.Empty, newsletter.GetFormattedValue("Title"), typeTitles, string.Empty, subscriber.GetFormattedValue("Email"), subscriber.GetFormattedValue("Format"));
					}
				}
				// Releases the attachment streams and the connection.
				message.Dispose();
				smtpClient.Dispose();
			}

			// Only a final sending stamps SentDate on the newsletter, with unsafe updates allowed
			// just around the Update.
			if (isFinalSending)
			{
				newsletter["SentDate"] = DateTime.Now;
				newsletter.Web.AllowUnsafeUpdates = true;
				newsletter.Update();
				newsletter.Web.AllowUnsafeUpdates = false;
			}

			if (sendStatusMail)
				SendStatusMail(newsletter.GetFormattedValue("Title"), startTime, DateTime.Now, sentCount);
		}

		/// sends a status mail about a sending to the current user
		protected void SendStatusMail(string newsletterTitle, DateTime startTime, DateTime endTime, int sentCount)
		{
			// The status mail is skipped unless both the current user's email and the web
			// application's outbound sender address are set.
			string senderAddress = _web.Site.WebApplication.OutboundMailSenderAddress;
			if (!string.IsNullOrEmpty(_web.CurrentUser.Email) && !string.IsNullOrEmpty(senderAddress))
			{
				MailMessage message = new MailMessage();
				message.BodyEncoding = Encoding.UTF8;
				message.From = new MailAddress(senderAddress);
				message.To.Add(new MailAddress(_web.CurrentUser.Email));
				message.Subject = string.Format(MailHelpers.GetResourceString("StatusMailSubject"), newsletterTitle);
				// The resource body is formatted with the count as {0}, the start time as {1} and
				// the end time as {2}.
				message.Body = string.Format(MailHelpers.GetResourceString("StatusMailBody"), sentCount.ToString(), startTime.ToLongTimeString(), endTime.ToLongTimeString());
				message.IsBodyHtml = false;
				SmtpClient smtpClient = new SmtpClient(_smtpServer);
				smtpClient.Send(message);
			}
		}

		/// sends the activation mail with a link that carries the previous key
		internal void SendActivationMail(SPListItem subscriber, string previousKey, string senderEmail, string senderName, string subject, string body)
		{
			MailMessage message = new MailMessage();
			message.BodyEncoding = Encoding.UTF8;
			message.From = new MailAddress(senderEmail, senderName);
			message.To.Add(new MailAddress(subscriber.GetFormattedValue("Email")));
			// Placeholders are resolved from the subscriber alone. Names it lacks, such as
			// ActivationLinkToken, remain for the replacement below.
			message.Subject = MailHelpers.ReplacePlaceholders(subject, subscriber);
			message.Body = MailHelpers.ReplacePlaceholders(body, subscriber);
			if (subscriber.GetFormattedValue("Format") == "TEXT")
			{
				message.IsBodyHtml = false;
				// The url reads as webpart url?mode=activate&key=subscriber
				// key&prevkey=previousKey.
				message.Body = message.Body.Replace(ActivationLinkToken, MailHelpers.BuildUrlWithPrevKey(_webPartUrl, subscriber, previousKey));
			}
			else
			{
				message.IsBodyHtml = true;
				message.Body = message.Body.Replace(ActivationLinkToken, MailHelpers.BuildLinkWithPrevKey(MailHelpers.GetResourceString("Activate"), _webPartUrl, subscriber, previousKey));
				// This runs after the link is inserted, so CRLFs from NewLine tokens become br
				// tags.
				message.Body = MailHelpers.ConvertLineBreaksToHtml(message.Body);
			}
			SmtpClient smtpClient = new SmtpClient(_smtpServer);
			smtpClient.Send(message);
		}

		/// sends the activation mail with the list of the subscriptions
		internal void SendSubscriptionsMail(SPListItem subscriber, string senderEmail, string senderName, string subject, string body)
		{
			MailMessage message = new MailMessage();
			message.BodyEncoding = Encoding.UTF8;
			message.From = new MailAddress(senderEmail, senderName);
			message.To.Add(new MailAddress(subscriber.GetFormattedValue("Email")));
			message.Subject = MailHelpers.ReplacePlaceholders(subject, subscriber);
			message.Body = MailHelpers.ReplacePlaceholders(body, subscriber);
			if (subscriber.GetFormattedValue("Format") == "TEXT")
			{
				message.IsBodyHtml = false;
				// Unlike the activation mail, this link carries no prevkey.
				message.Body = message.Body.Replace(ActivationLinkToken, MailHelpers.BuildActivateUrl(_webPartUrl, subscriber));
			}
			else
			{
				message.IsBodyHtml = true;
				message.Body = message.Body.Replace(ActivationLinkToken, MailHelpers.BuildActivateLink(MailHelpers.GetResourceString("Activate"), _webPartUrl, subscriber));
				message.Body = MailHelpers.ConvertLineBreaksToHtml(message.Body);
			}
			// The titles are inserted after the line-break conversion, so line breaks inside them
			// stay as they are in HTML mails.
			message.Body = message.Body.Replace(SubscriptionsListToken, DataConnectorInst.GetSubscriptionTitles(subscriber));
			SmtpClient smtpClient = new SmtpClient(_smtpServer);
			smtpClient.Send(message);
		}

		#endregion
	}
}
