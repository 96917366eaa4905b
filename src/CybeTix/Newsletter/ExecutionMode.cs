using Microsoft.SharePoint.WebPartPages;

namespace CybeTix.Newsletter
{
	/// values of the query parameter "mode" of the webpart
	enum ExecutionMode 
	{ 
		/// <summary>
		/// Default means no mode was given, Undefined means an unknown one was given.
		/// </summary>
		Default,
		Undefined,
		Activate,
		Edit,
		Unsubscribe
	}
}
