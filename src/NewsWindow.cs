/*
 * Shows a fixed-size dialog with an owner-drawn list of releases on the left and a scrolling
 * detail panel on the right. The caller passes the entries plus three delegates that return each
 * entry's date, title and change lines, so the window never reads ReleaseNews properties itself.
 * List rows and the items array share indexes, and both DrawEntry and ShowEntry depend on that.
 * Selecting a row rebuilds the detail panel as a stack of wrapped labels.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using WellaToUpdate;

sealed class NewsWindow : Form {
	static readonly Color Ink = Color.FromArgb(230, 220, 202);
	static readonly Color Muted = Color.FromArgb(202, 177, 139);
	static readonly Color Panel = Color.FromArgb(33, 35, 31);
	static readonly Color Selected = Color.FromArgb(64, 56, 44);

	readonly Font heading;
	readonly ListBox index;
	readonly Panel detail;
	/// <summary>
	/// Indexed in step with index.Items, so nothing else may add or remove list rows.
	/// </summary>
	readonly ReleaseNews[] items;
	readonly Func<ReleaseNews, string> title;
	readonly Func<ReleaseNews, string> date;
	readonly Func<ReleaseNews, string[]> changes;

	internal NewsWindow(
		string caption, string closeCaption, ReleaseNews[] items,
		Func<ReleaseNews, string> title, Func<ReleaseNews, string> date,
		Func<ReleaseNews, string[]> changes, int selected
	) {
		this.items = items;
		this.title = title;
		this.date = date;
		this.changes = changes;
		Text = caption;
		BackColor = Color.FromArgb(22, 24, 22);
		ForeColor = Ink;
		Font = new Font("Segoe UI", 10F);
		ClientSize = new Size(840, 410);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MaximizeBox = MinimizeBox = ShowInTaskbar = false;
		heading = new Font("Segoe UI", 13F, FontStyle.Bold);
		Controls.Add(new Label {
			Text = caption, Font = heading,
			Bounds = new Rectangle(19, 17, 610, 29)
		});
		Button close = new Button {
			Text = closeCaption, DialogResult = DialogResult.Cancel,
			FlatStyle = FlatStyle.Flat, BackColor = Selected,
			ForeColor = Ink, Bounds = new Rectangle(718, 15, 103, 32)
		};
		CancelButton = close;
		Controls.Add(close);
		index = new ListBox {
			BackColor = Panel, ForeColor = Ink, DrawMode = DrawMode.OwnerDrawFixed,
			IntegralHeight = false, ItemHeight = 53, AccessibleName = caption
		};
		index.SetBounds(18, 60, 321, 330);
		index.DrawItem += DrawEntry;
		foreach (ReleaseNews item in items) index.Items.Add(title(item));
		index.SelectedIndexChanged += delegate { ShowEntry(); };
		Controls.Add(index);
		detail = new Panel { BackColor = Panel, AutoScroll = true };
		detail.SetBounds(351, 60, 470, 330);
		Controls.Add(detail);
		// Runs after the SelectedIndexChanged handler is attached, so a valid selected value fills
		// the detail panel before the form shows. An out-of-range value leaves both the list
		// selection and the panel empty.
		if (selected >= 0 && selected < items.Length) index.SelectedIndex = selected;
		Shown += delegate { index.Focus(); };
	}

	void DrawEntry(object sender, DrawItemEventArgs args) {
		// The index can be -1, as with an empty list, and then there is nothing to draw.
		if (args.Index < 0) return;
		ReleaseNews item = items[args.Index];
		using (SolidBrush brush = new SolidBrush(
			(args.State & DrawItemState.Selected) != 0 ? Selected : Panel))
			args.Graphics.FillRectangle(brush, args.Bounds);
		// Each row is 53 pixels tall: the date band spans 6 to 25 and the title band spans 25 to
		// 47, both inset 11 pixels on each side.
		Rectangle bounds = args.Bounds;
		TextFormatFlags flags = TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis;
		TextRenderer.DrawText(args.Graphics, date(item), Font,
			new Rectangle(bounds.X + 11, bounds.Y + 6, bounds.Width - 22, 19), Muted, flags);
		TextRenderer.DrawText(args.Graphics, title(item), Font,
			new Rectangle(bounds.X + 11, bounds.Y + 25, bounds.Width - 22, 22), Ink, flags);
		args.DrawFocusRectangle();
	}

	void ShowEntry() {
		// Remove alone does not dispose a control, so each old label is disposed here.
		while (detail.Controls.Count > 0) {
			Control child = detail.Controls[0];
			detail.Controls.Remove(child);
			child.Dispose();
		}
		// Scrolling is reset first so the top values passed to AddLine are absolute positions and
		// are not shifted by the previous scroll offset.
		detail.AutoScrollPosition = Point.Empty;
		if (index.SelectedIndex < 0) return;
		ReleaseNews item = items[index.SelectedIndex];
		int y = AddLine(date(item), Font, Muted, 17);
		y = AddLine(title(item), heading, Ink, y + 5);
		// A null change list shows no bullets.
		foreach (string change in changes(item) ?? new string[0])
			y = AddLine("• " + change, Font, Ink, y + 13);
	}

	/// <summary>
	/// The label wraps at 420 pixels and grows in height. The method returns the y just below it so
	/// callers can chain lines.
	/// </summary>
	int AddLine(string text, Font font, Color color, int top) {
		Label label = new Label {
			Text = text, Location = new Point(15, top), MaximumSize = new Size(420, 0),
			Font = font, ForeColor = color, AutoSize = true, UseMnemonic = false
		};
		detail.Controls.Add(label);
		return top + label.Height;
	}

	protected override void Dispose(bool disposing) {
		base.Dispose(disposing);
		if (disposing) { heading.Dispose(); Font.Dispose(); }
	}
}
