using System;
using Newsletter.Mailing;

namespace Newsletter.SubscriberErrors
{
	/// Exception for a field that a list lacks
	class  FieldNotFoundException : Exception
	{
		/// Constructor
		internal FieldNotFoundException(string listTitle, string field) : base(String.Format(MailHelpers.GetResourceString("ERR_FieldNotFound"), listTitle, field)) {}
	}
}
