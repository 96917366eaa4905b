using System;
using Newsletter.Mailing;

namespace Newsletter.SubscriberErrors
{
	/// Exception for a field that the form does not show and that has no default value
	class  MissingDefaultException : Exception
	{
		/// Constructor
		internal MissingDefaultException(string listTitle, string field) : base(String.Format(MailHelpers.GetResourceString("ERR_MissingDefault"), listTitle, field)) {}
	}
}
