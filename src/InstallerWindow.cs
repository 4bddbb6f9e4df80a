/*
 * Builds the shared look of the installer windows: a fixed 980 by 620 dark dialog holding a folder
 * field, a status label, a progress strip and an action button at fixed pixel positions. The
 * background is painted by hand as a scaled picture from the assembly's embedded resources,
 * covered by a horizontal and then a vertical gradient. The title is drawn afterwards, over those
 * layers, one letter at a time. Subclasses take the protected controls, wire them up and may
 * restyle extra fields and buttons with the same helpers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

abstract class InstallerWindow : Form {
    /// <summary>
    /// Independent copy of the embedded picture, owned by this form and released in Dispose.
    /// </summary>
    private readonly Bitmap backdrop;
    protected readonly TextBox path = new TextBox();
    protected readonly Button install = new Button();
    protected readonly InstallProgress progress = new InstallProgress();
    protected readonly Label status = new Label();
    protected readonly Label folderLabel = new Label {
        Text = "Folder gry", Location = new Point(40, 255), Size = new Size(440, 25),
        BackColor = Color.Transparent
    };
    private readonly Font logoFont = new Font("Impact", 96, FontStyle.Regular, GraphicsUnit.Pixel);

    protected InstallerWindow(string title) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("installer-background.jpg"))
            using (Image image = Image.FromStream(stream)) backdrop = new Bitmap(image);
        // Background and title are painted together into one buffer, which avoids flicker while
        // the gradients are redrawn.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        Text = title;
        // Scaling is turned off so the SetBounds values and the painted shade at y 350 stay
        // aligned in raw pixels.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(980, 620);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(15, 16, 16);
        ForeColor = Color.FromArgb(227, 217, 199);
        Font = new Font("Segoe UI", 10);
        Controls.Add(folderLabel);
        StyleField(path);
        path.AccessibleName = "Folder gry";
        path.SetBounds(40, 285, 456, 31);
        Controls.Add(path);
        status.SetBounds(40, 439, 460, 48);
        status.BackColor = Color.Transparent;
        Controls.Add(status);
        progress.SetBounds(40, 509, 456, 9);
        progress.TabStop = false;
        Controls.Add(progress);
        StyleAction(install);
        install.SetBounds(40, 541, 230, 44);
        Controls.Add(install);
    }

    protected void StyleField(TextBox field) {
        field.BackColor = Color.FromArgb(30, 31, 29);
        field.ForeColor = ForeColor;
        field.BorderStyle = BorderStyle.FixedSingle;
    }
    protected void StyleAction(Button button) {
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = Color.FromArgb(44, 43, 38);
        button.ForeColor = ForeColor;
        button.FlatAppearance.BorderColor = Color.FromArgb(139, 117, 85);
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(65, 60, 49);
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        Graphics graphics = e.Graphics;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Taking the larger ratio fills the whole client area and crops the overflow evenly; a
        // 1920 by 1080 picture gets max(0.510, 0.574), so it becomes about 1102 by 620 and is
        // placed at x of about -61.
        float scale = Math.Max((float) ClientSize.Width / backdrop.Width,
            (float) ClientSize.Height / backdrop.Height);
        float width = backdrop.Width * scale, height = backdrop.Height * scale;
        graphics.DrawImage(backdrop, (ClientSize.Width - width) / 2, (ClientSize.Height - height) / 2, width, height);
        using (LinearGradientBrush gradient = new LinearGradientBrush(ClientRectangle,
            Color.Black, Color.Transparent, LinearGradientMode.Horizontal)) {
            // These colors replace the brush's Black and Transparent endpoints: alpha 247 at the
            // left edge, 227 at the middle, 45 at the right, so the left side behind the controls
            // is darkest.
            gradient.InterpolationColors = new ColorBlend {
                Colors = new[] { Color.FromArgb(247, 10, 12, 12), Color.FromArgb(227, 10, 12, 12), Color.FromArgb(45, 10, 12, 12) },
                Positions = new[] { 0f, .48f, 1f }
            };
            graphics.FillRectangle(gradient, ClientRectangle);
        }
        // Covers the lowest 270 pixels, from y 350 to the 620 bottom edge, darkening toward alpha
        // 125 behind the status text, progress strip and button.
        using (LinearGradientBrush shade = new LinearGradientBrush(new Rectangle(0, 350, ClientSize.Width, 270),
            Color.Transparent, Color.FromArgb(125, 4, 5, 5), LinearGradientMode.Vertical))
            graphics.FillRectangle(shade, 0, 350, ClientSize.Width, 270);
    }

    protected override void OnPaint(PaintEventArgs e) {
        // Paint handlers run first, so the title ends up over anything they draw.
        base.OnPaint(e);
        PaintTitle(e.Graphics);
    }
    protected virtual void PaintTitle(Graphics graphics) {
        graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        DrawWord(graphics, "EMPTY", 40, 26, Color.FromArgb(227, 217, 199));
        DrawWord(graphics, "MAG", 40, 112, Color.FromArgb(179, 149, 112));
    }
    /// <summary>
    /// Placing each letter separately sets the spacing by hand: x moves by the letter's measured
    /// width plus 2 pixels. GenericTypographic keeps the measured width equal to the drawn width.
    /// </summary>
    private void DrawWord(Graphics graphics, string text, float x, float y, Color color) {
        using (SolidBrush brush = new SolidBrush(color))
            foreach (char value in text) {
                string letter = value.ToString();
                graphics.DrawString(letter, logoFont, brush, x, y, StringFormat.GenericTypographic);
                x += graphics.MeasureString(letter, logoFont, PointF.Empty, StringFormat.GenericTypographic).Width + 2;
            }
    }
    protected override void Dispose(bool disposing) {
        // Only the objects this class creates for itself are released, and only on an explicit
        // dispose.
        if (disposing) { backdrop.Dispose(); logoFont.Dispose(); }
        base.Dispose(disposing);
    }
}
