using System;
using Newsletter.Mailing;

namespace Newsletter.SubscriberErrors
{
	/// Exception for a field property that has not the needed value
	class  FieldValidationException : Exception
	{
		/// Constructor
		internal FieldValidationException(string listTitle, string field, string property, string value) : base(String.Format(MailHelpers.GetResourceString("ERR_FieldValidationFailed"), listTitle, field, property, value)) {}
	}
}
