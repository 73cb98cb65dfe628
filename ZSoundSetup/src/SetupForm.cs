/*
 * Shows a fixed-size dialog that runs Installer.Install and then lets the user finish or launch
 * ZSound. The constructor measures the screen DPI once, then builds a blurb, two pre-checked
 * options, a status note and two buttons, all placed in 96-DPI units through S. OnPaint draws the
 * header straight onto the form under a Graphics scale transform. The primary button runs the
 * install on the UI thread with the desktop choice. On success it turns the form into a finished
 * state; on failure it reports the error and restores the controls so the user can try again.
 */
namespace ZSoundSetup;

using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

// The window people are going to see, so it's drawn with the same dark/red palette and
// the same squared Z as ZSound itself rather than the default Windows wizard grey.
// Everything is laid out in 96-DPI pixels and scaled to the screen, so it's right on a
// 4K laptop and a budget office PC.
internal class SetupForm : Form
{
    // The icon's own palette.
    private static readonly Color Bg = Color.FromArgb(0x14, 0x14, 0x14);
    private static readonly Color Panel2 = Color.FromArgb(0x1B, 0x1B, 0x1B);
    private static readonly Color Red = Color.FromArgb(0xDC, 0x1E, 0x3D);
    private static readonly Color RedLift = Color.FromArgb(0xFF, 0x4A, 0x63);
    private static readonly Color Ink = Color.FromArgb(0xF5, 0xF5, 0xF5);
    private static readonly Color Muted = Color.FromArgb(0xA0, 0xA0, 0xA0);
    private static readonly Color Charcoal = Color.FromArgb(0x23, 0x1F, 0x20);

    // The squared Z itself, in 512 units.
    private static readonly PointF[] ZMark =
    {
        new(364.83f, 492.89f), new(147.17f, 492.89f), new(147.17f, 455.05f),
        new(279.76f, 82.99f), new(157.76f, 82.99f), new(157.76f, 19.11f),
        new(364.23f, 19.11f), new(364.23f, 59.98f), new(231.93f, 429.01f),
        new(364.83f, 429.01f)
    };

    /// <summary>
    /// desktop is passed to Install and echoed in the success note, launch is read only on the
    /// finishing click, and note carries every status message.
    /// </summary>
    private readonly CheckBox desktop, launch;
    private readonly Label note;
    private readonly Button primary, cancel;
    private readonly Font display;
    /// <summary>
    /// This is the ratio of the screen DPI to 96, fixed at construction; a 144-DPI screen gives
    /// 1.5.
    /// </summary>
    private readonly float scale;
    /// <summary>
    /// This stays false until Install returns without throwing, and it is what turns the primary
    /// button from installing into finishing.
    /// </summary>
    private bool installed;

    public SetupForm()
    {
        // A Graphics for the zero window handle reads the screen's DPI before any control exists,
        // so every size below can be scaled.
        using (Graphics probe = Graphics.FromHwnd(IntPtr.Zero)) scale = probe.DpiX / 96f;

        Text = "ZSound Setup";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is off because S already scales every size, and scaling a second time
        // would enlarge the layout twice.
        AutoScaleMode = AutoScaleMode.None;
        // At 120 DPI the scale is 1.25, so this becomes 650 by 437.5, which Math.Round takes to
        // the even 438.
        ClientSize = new Size(S(520), S(350));
        BackColor = Bg;
        ForeColor = Ink;
        Font = new Font("Segoe UI", 9.5f);
        // The 42 is in pixels, and OnPaint's transform scales it together with the header it is
        // drawn in.
        display = DisplayFont(42);

        // If the icon can't be read, the form keeps the default Windows icon instead of failing.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch (ArgumentException) { }

        Label blurb = new()
        {
            Text = "Louder, clearer sound for everything your PC plays: presets for music, movies and " +
                   "games, a smart mode that lifts voices and tames explosions, and a room tune that uses " +
                   "your microphone.",
            Location = new Point(S(28), S(106)), Size = new Size(S(464), S(60)),
            ForeColor = Muted
        };

        // The y values are 96-DPI pixels, 30 apart, and both options start checked.
        desktop = Option("Create a desktop shortcut", 174);
        launch = Option("Open ZSound when setup finishes", 204);

        note = new Label
        {
            Text = "Installs for everyone on this PC and adds ZSound's sound engine to Windows Audio, " +
                   "so your sound will pause for a second while Windows Audio restarts.",
            Location = new Point(S(28), S(244)), Size = new Size(S(464), S(52)),
            ForeColor = Muted, Font = new Font("Segoe UI", 8.5f)
        };

        primary = new Button { Text = "Install", Location = new Point(S(392), S(302)), Size = new Size(S(100), S(32)) };
        Style(primary, accent: true);
        primary.Click += delegate { OnPrimary(); };

        cancel = new Button { Text = "Cancel", Location = new Point(S(282), S(302)), Size = new Size(S(100), S(32)) };
        Style(cancel, accent: false);
        // Because this button is also the CancelButton, Escape closes the form; it is disabled
        // while Install runs.
        cancel.Click += delegate { Close(); };

        Controls.AddRange(new Control[] { blurb, desktop, launch, note, primary, cancel });
        // Enter triggers the primary button, so it either installs or finishes depending on
        // installed.
        AcceptButton = primary;
        CancelButton = cancel;
    }

    /// <summary>
    /// For example, S(28) at a scale of 1.5 gives 42.
    /// </summary>
    private int S(int px) => (int)Math.Round(px * scale);

    private CheckBox Option(string text, int y)
    {
        CheckBox c = new()
        {
            Text = text, Checked = true,
            Location = new Point(S(30), S(y)), Size = new Size(S(440), S(26)),
            ForeColor = Ink, BackColor = Bg, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand
        };
        c.FlatAppearance.BorderColor = Color.FromArgb(0x78, 0x78, 0x78);
        c.FlatAppearance.CheckedBackColor = Red;
        return c;
    }

    private static void Style(Button b, bool accent)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderColor = accent ? Red : Color.FromArgb(0x46, 0x46, 0x46);
        b.FlatAppearance.MouseOverBackColor = accent ? RedLift : Color.FromArgb(0x28, 0x28, 0x28);
        b.BackColor = accent ? Red : Panel2;
        b.ForeColor = Color.White;
        b.Cursor = Cursors.Hand;
    }

    // The display face: the first of these that's installed, else a generic sans serif.
    private static Font DisplayFont(float px)
    {
        // The FontFamily constructor throws ArgumentException for a font that isn't installed, so
        // the catch moves the loop on to the next name.
        foreach (string name in new[] { "Agency FB", "Bahnschrift SemiBold", "Segoe UI Semibold" })
            try
            {
                FontFamily family = new(name);
                // Bold is used only where the family offers it; otherwise Regular is used.
                FontStyle style = family.IsStyleAvailable(FontStyle.Bold) ? FontStyle.Bold : FontStyle.Regular;
                return new Font(family, px, style, GraphicsUnit.Pixel);
            }
            catch (ArgumentException) { }
        return new Font(FontFamily.GenericSansSerif, px, GraphicsUnit.Pixel);
    }

    // --- Painting ------------------------------------------------------------------

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        // Everything below is placed in 96-DPI pixels.
        float dev = g.DpiX / 96f;
        // This uses the paint surface's own DPI, so the fixed coordinates below, and the
        // pixel-unit fonts, come out the same size as the S-scaled controls.
        g.ScaleTransform(dev, dev);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;

        // The app icon — a charcoal tile with the red squared Z.
        RectangleF tile = new(28, 30, 34, 34);
        using (SolidBrush charcoal = new(Charcoal)) g.FillRectangle(charcoal, tile);
        // This maps each 512-unit point into the 34-unit tile; for example, (364.83, 492.89) lands
        // near (52.2, 62.7).
        PointF[] z = new PointF[ZMark.Length];
        for (int i = 0; i < ZMark.Length; i++)
            z[i] = new PointF(tile.X + ZMark[i].X / 512f * tile.Width,
                              tile.Y + ZMark[i].Y / 512f * tile.Height);
        using (SolidBrush red = new(Red)) g.FillPolygon(red, z);

        StringFormat gf = StringFormat.GenericTypographic;
        // This is the font's ascent in pixels (em size × cell ascent ÷ em height). Drawing at the
        // tile's bottom minus this puts the baseline at y = 64.
        float capAscent = display.Size * display.FontFamily.GetCellAscent(display.Style) /
                          display.FontFamily.GetEmHeight(display.Style);
        // The baseline of "SOUND" sits on the tile's bottom edge.
        using (SolidBrush ink = new(Ink))
            g.DrawString("SOUND", display, ink, tile.Right + 4f, tile.Bottom - capAscent, gf);
        // 9.5 points times 96/72 gives about 12.67 pixels, which is the 9.5-point form font at 96
        // DPI.
        using (SolidBrush muted = new(Muted))
        using (Font small = new("Segoe UI", 9.5f * 96f / 72f, GraphicsUnit.Pixel))
            g.DrawString("by LUMENFIELD SOFTWARE  |  version " + Product.Version, small, muted, 30, 72);

        // A red rule under the title, fading out to the right.
        using (LinearGradientBrush fade = new(new RectangleF(28, 0, 464, 1), Red,
               Color.FromArgb(0, Red), 0f))
            g.FillRectangle(fade, 28, 94, 464, 1);
    }

    // --- Running the install --------------------------------------------------------

    private void OnPrimary()
    {
        // On the finishing click, ZSound is launched if that option is checked, and then the form
        // closes.
        if (installed) { if (launch.Checked) TryLaunch(); Close(); return; }

        // The options are locked so their values can't change while Install reads them.
        foreach (Control c in Controls) if (c is CheckBox) c.Enabled = false;
        primary.Enabled = cancel.Enabled = false;
        UseWaitCursor = true;
        note.Text = "Installing and restarting Windows Audio…";
        // Install blocks the UI thread, so the form is repainted now, or the new note and disabled
        // buttons would not appear until it returns.
        Refresh();

        try
        {
            // This runs synchronously, so the window does not respond until engine registration
            // either finishes or throws.
            Installer.Install(desktop.Checked);
            installed = true;
            note.Text = "ZSound " + Product.Version + " is installed and already working on your " +
                        "speakers. You'll find it in the Start menu" +
                        (desktop.Checked ? ", on your desktop" : "") + " and in the tray.";
            note.ForeColor = Ink;
            primary.Text = "Finish";
            primary.Enabled = true;
            // Only Finish remains, which makes the next click take the installed branch.
            cancel.Visible = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Setup could not finish:\n\n" + ex.Message,
                            "ZSound Setup", MessageBoxButtons.OK, MessageBoxIcon.Error);
            note.Text = "Setup didn't finish. Try again, or contact info@lumenfield.example.";
            // installed is still false, so pressing the primary button again runs the whole
            // Install again.
            primary.Enabled = cancel.Enabled = true;
            foreach (Control c in Controls) if (c is CheckBox) c.Enabled = true;
        }
        finally { UseWaitCursor = false; }
    }

    private void TryLaunch()
    {
        // Only Win32Exception is caught, so a failed launch shows a warning while the form still
        // closes normally.
        try { Installer.Launch(); }
        catch (System.ComponentModel.Win32Exception ex)
        {
            MessageBox.Show(this, "ZSound is installed but didn't start:\n\n" + ex.Message,
                            "ZSound Setup", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The display font is created by this form in its constructor, so it is disposed of here
        // along with the form.
        if (disposing) display.Dispose();
        base.Dispose(disposing);
    }
}
