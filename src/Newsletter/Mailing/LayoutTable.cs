/*
 * Builds full-width layout tables: each AddRow call turns its controls into one row, merging
 * adjacent repeats of the same control into one cell spanning that many columns, and styles cells
 * from per-column settings.
 */
using System.Web.UI.WebControls;
using System.Web.UI;

namespace Newsletter.Mailing
{
	/// Table that lays out controls in columns
	class  LayoutTable : Table
	{
		/// <summary>
		/// Widths by logical column, read only for cells that span one column.
		/// </summary>
		Unit[] colwidths;

		HorizontalAlign[] colAlign = new HorizontalAlign[0];

		bool[] colWrap = new bool[0];

		/// Constructor
		internal LayoutTable(Unit[] cols) 
		{
			colwidths = cols;
			this.Width = Unit.Percentage(100);
		}

		internal void SetAlignments(HorizontalAlign[] a)
		{
			colAlign = a;
		}

		internal void SetWrapFlags(bool[] w)
		{
			colWrap = w;
		}

		internal TableRow AddRow(params Control[] cells) 
		{
			TableRow tr = new TableRow();
			int colnumber = 0;
			// Needs at least one control. The first pass always matches, so count becomes 1.
			Control currentElement = cells[0];
			int count = 0;
			foreach (Control control in cells) 
			{
				// Compares references: for a, a, b the a cell spans 2 with no width, and b then
				// gets colwidths[2].
				if (control != currentElement) 
				{
					TableCell tableCell = new TableCell();
					tableCell.Controls.Add(currentElement);
					tableCell.ColumnSpan = count;
					if (count == 1)
						tableCell.Width = colwidths[colnumber];
					if (colAlign.Length > 0)
						tableCell.HorizontalAlign = colAlign[colnumber];
					if (colWrap.Length > 0)
						tableCell.Wrap = colWrap[colnumber];
					tr.Controls.Add(tableCell);
					// Advances by the cell's span, so the arrays are indexed by logical column.
					colnumber += count;
					count = 1;
				}
				else
                    count++;
                currentElement = control;
			}

			if (count >= 1) 
			{
				TableCell tableCell = new TableCell();
				tableCell.Controls.Add(currentElement);
				tableCell.ColumnSpan = count;
				if (count == 1)
					tableCell.Width = colwidths[colnumber];
				if (colAlign.Length > 0)
					tableCell.HorizontalAlign = colAlign[colnumber];
				if (colWrap.Length > 0)
					tableCell.Wrap = colWrap[colnumber];
				tr.Controls.Add(tableCell);
			}
			// Alignments apply to one row only, while wrap flags persist.
			colAlign = new HorizontalAlign[0];
			this.Rows.Add(tr);
			return tr;
		}
	}
}
