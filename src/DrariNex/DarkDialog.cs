/*
 * A modal confirm or notice window painted through the PaintedForm base's Render override instead
 * of a system message box. Ask builds a dialog, shows it modally and returns whether it closed
 * through the primary button or Enter. Info is Ask with a single "Tamam" button and no bullets.
 * Preview returns a dialog that is not shown. The constructor takes the height from Measure at the
 * computed width. The ok field is the only result state: button and key handlers set it, and Ask
 * reads it after ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DrariNex;

//  Koyu onay ve bildirim diyaloğu. Native MessageBox Windows'un sistem
//  görünümündedir; koyu arayüzle uyumlu değildir.

internal sealed class DarkDialog : PaintedForm
{
    /// <summary>
    /// Base width, passed to S for the client width and used by nothing else.
    /// </summary>
    private const int W = 440;

    private readonly string title, sub, primary, secondary;
    private readonly string[] bullets;
    private readonly bool danger;
    /// <summary>
    /// Stays false unless the primary button or Enter closes the dialog. Escape, the secondary
    /// button or closing the window all make Ask return false.
    /// </summary>
    private bool ok;

    private DarkDialog(string title, string sub, string[] bullets, string primary, string secondary, bool danger)
    {
        this.title = title; this.sub = sub; this.bullets = bullets;
        this.primary = primary; this.secondary = secondary; this.danger = danger;
        Text = title;
        ShowInTaskbar = true;
        TopMost = true;
        // If extracting the icon fails, Icon is simply left unchanged.
        try { Icon = Icon.ExtractAssociatedIcon(App.ExePath); } catch { }
        int width = S(W);
        ClientSize = new Size(width, Measure(width));
        StartPosition = FormStartPosition.CenterScreen;
    }

    // true = birincil düğme
    public static bool Ask(string title, string sub, string[] bullets, string primary, string secondary, bool danger = false)
    {
        // The using block disposes the form after ShowDialog returns; ok is a plain field, so it
        // can still be read afterwards.
        using var d = new DarkDialog(title, sub, bullets, primary, secondary, danger);
        d.ShowDialog();
        return d.ok;
    }

    public static void Info(string title, string sub, bool danger = false)
    {
        Ask(title, sub, null, "Tamam", null, danger);
    }

    /// <summary>
    /// Not wrapped in using, so the caller owns the returned form and must dispose it.
    /// </summary>
    internal static DarkDialog Preview(string title, string sub, string[] bullets,
        string primary, string secondary, bool danger = false)
    {
        return new DarkDialog(title, sub, bullets, primary, secondary, danger);
    }

    protected override bool Draggable => true;

    protected override void OnShown(System.EventArgs e)
    {
        base.OnShown(e);
        Activate();
        Native.SetForegroundWindow(Handle);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) Close();
        else if (e.KeyCode == Keys.Return) { ok = true; Close(); }
        base.OnKeyDown(e);
    }

    protected override int Render(Graphics g, int w)
    {
        hots.Clear();
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.Clear(Theme.Bg);
        int pad = S(24);

        int top = S(24);
        var mark = new RectangleF(pad, top, S(40), S(40));
        Theme.DrawMark(g, mark, Theme.Accent, danger ? Theme.Bad : Theme.Yellow);
        int tx = (int)mark.Right + S(14), tw = w - tx - pad;

        Txt(g, title, Theme.FHero, new Rectangle(tx, top - S(3), tw, S(28)), Theme.Text);
        int subHeight = Wrap(g, sub, Theme.FBody, new Rectangle(tx, top + S(27), tw, 0), Theme.Muted);
        // Content continues below whichever is lower, the mark or the title and wrapped subtitle,
        // plus a gap.
        int y = System.Math.Max((int)mark.Bottom, top + S(27) + subHeight) + S(20);

        if (bullets != null && bullets.Length > 0)
        {
            // The text width is the box width (w - 2*pad) less the left inset and a column for the
            // icon.
            int ix = pad + S(16), iw = w - 2 * pad - S(16) - S(42);
            int boxTop = y, by = y + S(14);
            // The box height is summed from each bullet's measured wrapped height plus spacing
            // first, so the rounded background can be filled before the text is drawn on it.
            int boxHeight = S(14);
            foreach (string b in bullets)
                boxHeight += TextRenderer.MeasureText(g, b.TrimStart('!'), Theme.FBody, new Size(iw, int.MaxValue),
                    TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height + S(10);
            boxHeight += S(4);
            Theme.FillRound(g, new Rectangle(pad, boxTop, w - 2 * pad, boxHeight), S(12), Theme.Surface);

            foreach (string raw in bullets)
            {
                // A leading '!' marks an informational bullet with a muted colour and a different
                // glyph. TrimStart removes every leading '!'.
                bool info = raw.StartsWith("!");
                string b = raw.TrimStart('!');
                Txt(g, info ? "\uE946" : "\uE73E", Theme.FIcon,
                    new Rectangle(ix, by, S(18), S(20)), info ? Theme.Muted : Theme.Yellow);
                by += Wrap(g, b, Theme.FBody, new Rectangle(ix + S(26), by + S(1), iw, 0), info ? Theme.Muted : Theme.Text) + S(10);
            }
            y = boxTop + boxHeight + S(20);
        }

        int buttonHeight = S(36);
        // Each button is as wide as its text plus padding, but never narrower than a minimum. The
        // primary button sits against the right padding and the secondary one is placed 8 units to
        // its left.
        int bw1 = System.Math.Max(S(116), TextWidth(g, primary, Theme.FBodyBold) + S(36));
        var r1 = new Rectangle(w - pad - bw1, y, bw1, buttonHeight);
        Btn(g, r1, primary, true, "ok", r => { ok = true; Close(); }, danger: danger);

        if (secondary != null)
        {
            int bw2 = System.Math.Max(S(96), TextWidth(g, secondary, Theme.FBodyBold) + S(36));
            var r2 = new Rectangle(r1.X - S(8) - bw2, y, bw2, buttonHeight);
            Btn(g, r2, secondary, false, "cancel", r => Close());
        }
        y += buttonHeight + S(22);

        // The one-pixel border is drawn only when Native.Win11 is false.
        if (!Native.Win11)
            using (var p = new Pen(Theme.Border))
                g.DrawRectangle(p, 0, 0, w - 1, y - 1);
        // The running y is the total content height, including the bottom margin.
        return y;
    }
}
