using System.Web.UI;
using System.Web.UI.WebControls;

namespace Newsletter.Mailing
{
	/// Table cell holding the given controls
	class  ControlCell : TableCell
	{
		/// Constructor
		internal ControlCell(params Control[] cells)
		{
			// Each control gets added to this one cell in the order it was passed; passing none
			// leaves the cell empty.
			foreach (Control c in cells)
				this.Controls.Add(c);
		}
	}
}
