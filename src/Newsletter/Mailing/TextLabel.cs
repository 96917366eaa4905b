using System.Web.UI.WebControls;

namespace Newsletter.Mailing
{
	/// label showing a given text
	class TextLabel : Label
	{
		/// constructor
		internal TextLabel(string text)
		{
			// The text is set as is, with no HTML encoding applied.
			this.Text = text;
		}

	}

}
