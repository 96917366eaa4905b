using System;
using System.Net.Mail;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebPartPages;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.WebControls;
using System.Web;
using CybeTix.Newsletter;

namespace Newsletter.Mailing
{
	/// <summary>
	/// Static helpers for resources, keys, link building, placeholder replacement and checks that
	/// the newsletter mails share.
	/// </summary>
	class  MailHelpers
	{

		#region Constants

		/// <summary>
		/// Length of a subscriber key; CreateRandomKey produces it and ValidateKey accepts only
		/// this length.
		/// </summary>
		internal const int KeyLength = 16;
		
		#endregion

		#region Methods

		/// Returns a translation from the resources for a given resource name.
		internal static string GetResourceString(string key) 
		{
			// Vorbelegung mit Default
			string text = key;
            // Any failure of the resource lookup is swallowed, so a missing resource never throws
            // and the key itself comes back.
            try
            {
				object objText = System.Web.HttpContext.GetGlobalResourceObject("CybeTixNewsletter", key);
				if(objText != null)
				{
					// When nothing is found the key stays as the text, which lets callers see
					// which resource name is missing.
					text = objText.ToString();
				}
            }
            catch{}
			return text;
		}

        /// converts either a SPFieldLookupValueCollection or its string form to a SPFieldLookupValueCollection. direct casting is not allowed
        internal static SPFieldLookupValueCollection ToLookupCollection(object input)
        {
            if (input is SPFieldLookupValueCollection)
            {
                // A value that is already a collection gets returned unchanged; anything else must
                // be its string form, or the cast throws.
                return (SPFieldLookupValueCollection)input;
            }
            else
            {
                return new SPFieldLookupValueCollection((string)input);
            }
        }

		/// creates a CAML query that joins the template for each lookup id of the SPFieldLookupValueCollection with Or
		internal static string BuildLookupFilter(SPFieldLookupValueCollection fieldLookupValueCollection, string querytemplate)
		{
            string result = string.Empty;
            // With no lookup ids the filter is empty, and callers must cope with an empty CAML
            // fragment.
            if (fieldLookupValueCollection.Count == 0)
            {
                return result;
            }
            result = querytemplate.Replace("{0}", fieldLookupValueCollection[0].LookupId.ToString());

            for (int i = 1; i < fieldLookupValueCollection.Count; i++)
            {
                // CAML Or takes exactly two operands, so each further id wraps the previous
                // result; ids 1, 2, 3 give Or(Or(t1, t2), t3).
                result = "<Or>" + result + querytemplate.Replace("{0}", fieldLookupValueCollection[i].LookupId.ToString()) + "</Or>";
            }
            return result;
		}

		/// returns the execution mode for a value of the query parameter "mode"
		internal static ExecutionMode ParseExecutionMode(string paramMode)
        {
			// A missing parameter means the default mode, while an unknown value gives Undefined,
			// so the two can be told apart.
			if (paramMode == null) return ExecutionMode.Default;
			string trimmedMode = paramMode.Trim();
			// The match is case sensitive, and the values equal the lowered enum names that the
			// Build*Url methods write.
			switch (trimmedMode) 
			{
				case "activate":
					return ExecutionMode.Activate;
				case "edit":
					return ExecutionMode.Edit;
				case "unsubscribe":
					return ExecutionMode.Unsubscribe;
			}
			return ExecutionMode.Undefined;
        }

		internal static string CreateRandomKey() 
		{
			string newUnifillKey = Guid.NewGuid().ToString().Replace("-", "");
			// A GUID without dashes has 32 hex characters, so taking KeyLength (16) of them from
			// index 5 always fits.
			return newUnifillKey.Substring(5, KeyLength);
		}

		internal static string ValidateKey(string input) 
		{
			if (input == null) return null;
			// Null stays null, while a wrong length gives an empty string, so callers can tell a
			// missing key from an invalid one.
			if (input.Trim().Length == KeyLength) return input.Trim(); else return string.Empty;
		}
						
		/// returns the string representation of a SPField of a SPListItem
		internal static string GetFieldValueSafe(SPField f, SPListItem li)
		{
			try 
			{
				// A missing field or a null value both end up as an empty string rather than an
				// exception.
				return li[f.InternalName].ToString();
			} 
			catch (Exception) 
			{
				return string.Empty;
			}
		}

        /// Gets a SPWeb with a given name from a given site.
        internal static SPWeb FindWebOrNull(SPSite s, string name)
        {
			try 
			{
				// This resolves the web that holds the page at the given url; any failure yields
				// null. The manager is released; the web it hands out stays open.
				using (SPLimitedWebPartManager manager = s.RootWeb.GetLimitedWebPartManager(name, PersonalizationScope.Shared))
				{
					return manager.Web;
				}
			} 
			catch (Exception) 
			{
				return null;
			}

        }
        
		/// Url of the ascax file of the webpart with the parameters = "Unsubscribe"
		internal static string BuildUnsubscribeUrl(string urlOfMetaWebPart, SPListItem spListItemSubscriber, int newsLetterId) 
		{
			// The mode is the lowered enum name, so it round-trips through ParseExecutionMode.
			return string.Format("{0}?mode={1}&key={2}&id={3}", urlOfMetaWebPart, ExecutionMode.Unsubscribe.ToString().ToLower(), spListItemSubscriber.GetFormattedValue("Key"), newsLetterId);
		}

		/// href in such a way that the LoginPage opens with the subscriber information for unsunscription
		internal static string BuildUnsubscribeLink(string linkText, string urlOfMetaWebPart, SPListItem spListItemSubscriber, int newsLetterId) 
		{
			return string.Format("<a href=\"{0}\">{1}</a>", BuildUnsubscribeUrl(urlOfMetaWebPart, spListItemSubscriber, newsLetterId), linkText);
		}

		/// Url of the ascax file of the webpart with the parameters = "Edit"
		internal static string BuildEditUrl(string urlOfMetaWebPart, SPListItem spListItemSubscriber) 
		{
			return string.Format("{0}?mode={1}&key={2}", urlOfMetaWebPart, ExecutionMode.Edit.ToString().ToLower(), spListItemSubscriber.GetFormattedValue("Key"));
		}

		/// href in such a way that the LoginPage opens with the subscriber information for profile editing
		internal static string BuildEditLink(string linkText, string urlOfMetaWebPart, SPListItem spListItemSubscriber) 
		{
			return string.Format("<a href=\"{0}\">{1}</a>", BuildEditUrl(urlOfMetaWebPart, spListItemSubscriber), linkText);
		}

		/// Url of the ascax file of the webpart with the parameters = "Activate"
		internal static string BuildActivateUrl(string urlOfMetaWebPart, SPListItem spListItemSubscriber) 
		{
			return string.Format("{0}?mode={1}&key={2}", urlOfMetaWebPart, ExecutionMode.Activate.ToString().ToLower(), spListItemSubscriber.GetFormattedValue("Key"));
		}

		/// href in such a way that the LoginPage opens with the subscriber information for activation
		internal static string BuildActivateLink(string linkText, string urlOfMetaWebPart, SPListItem spListItemSubscriber) 
		{
			return string.Format("<a href=\"{0}\">{1}</a>", BuildActivateUrl(urlOfMetaWebPart, spListItemSubscriber), linkText);
		}

		/// Url of the ascax file of the webpart with the parameters = "Activate and prevkey"
		internal static string BuildUrlWithPrevKey(string urlOfMetaWebPart, SPListItem spListItemSubscriber, string previousKey) 
		{
			// Appended with "&" because the activate url already carries a query string.
			return string.Format("{0}&prevkey={1}", BuildActivateUrl(urlOfMetaWebPart, spListItemSubscriber), previousKey);
		}

		/// href in such a way that the LoginPage opens with the subscriber information for activation
		internal static string BuildLinkWithPrevKey(string linkText, string urlOfMetaWebPart, SPListItem spListItemSubscriber, string previousKey) 
		{
			return string.Format("<a href=\"{0}\">{1}</a>", BuildUrlWithPrevKey(urlOfMetaWebPart, spListItemSubscriber, previousKey), linkText);
		}

		/// check for the existence of a field in a list
		internal static bool FieldExists(string spFieldName, SPList spList)
		{
			try 
			{
				// GetField throws ArgumentException for an unknown name, and that is taken to mean
				// the field is absent.
				spList.Fields.GetField(StripBrackets(spFieldName));
				return true; 
			} 
			catch (ArgumentException) 
			{
				return false;
			}

		}

		internal static string ReplacePlaceholders(string inputText, params SPListItem[] itemArray) 
		{
			// Each bracketed token is replaced by its value from the first item that has such a
			// field; unknown tokens stay as they are.
			MatchCollection matches = Regex.Matches(inputText, @"\[[^\]]*\]");
			foreach (Match m in matches)
			{
				inputText = inputText.Replace(m.Value, GetPlaceholderValue(m.Value, itemArray));
			}
			// NewLine tokens are turned into CRLF last, after every other placeholder has been
			// replaced.
			return ReplaceNewLineTokens(inputText);
		}

		internal static string GetPlaceholderValue(string inputText, params SPListItem[] itemArray) 
		{
			// Starts as the placeholder itself, so callers can spot an unresolved placeholder
			// because the result equals the input.
			string useThisValue = inputText;
			foreach (SPListItem item in itemArray) 
			{
				try 
				{
					useThisValue = item.GetFormattedValue(StripBrackets(inputText));
					// Items are tried in order and the first one that has the field wins, which
					// gives earlier items priority.
					break;	// quit foreach on success
				} 
				catch (ArgumentException) {}
			}
			return useThisValue;
		}


		/// Removes the enclosing [] from a placeholder
		internal static string StripBrackets(string input) 
		{
			// A text without both brackets is returned unchanged.
			if (input.StartsWith("[") && input.EndsWith("]"))
				return input.Substring(1, input.Length - 2);
			else
    			return input;
		}

		internal static string ReplaceNewLineTokens(string input) 
		{
			input = input.Replace(NewsletterMailer.NewLineToken, "\r\n");
			return input;
		}
		#endregion

        #region Checks
        
        /// <summary>
        /// Checks, if email address is valid
        /// </summary>
        /// <param name="emailaddress">email address to be checked</param>
        /// <returns>true, if email is valid</returns>
        internal static bool IsValidEmail(string emailaddress)
        {
            if (emailaddress == null) return false;
            // Only addresses with a 2 to 4 letter top level domain pass this pattern.
            Regex emailchk = new Regex(@"^[A-Z0-9._%-]+@[A-Z0-9.-]+\.[A-Z]{2,4}$", RegexOptions.IgnoreCase);
            return emailchk.IsMatch(emailaddress);
        }

		/// <summary>
		/// Converts any /n into <br>
		/// </summary>
		internal static string ConvertLineBreaksToHtml(string str) 
		{
			// Only CRLF pairs are converted; a bare LF stays as it is.
			return str.Replace("\r\n", "<br>");
		}


		#endregion
    }
}
