using System;
using Newsletter.Mailing;

namespace Newsletter.Validation
{
	/// Exception for a failed validation of a required field
	class  RequiredFieldException : Exception
	{
		/// Constructor
		internal RequiredFieldException(string key, string languageSuffix) : base(String.Format(MailHelpers.GetResourceString("ERR_RequiredFieldValidationFailed"), key, languageSuffix)) {}
	}
}
