/*
 * Draws a borderless status panel above the tray for an IPanelHost, which supplies the engine
 * state, the config and every action. Render lays out the header, detail text, mode and DNS rows,
 * switches and buttons from top to bottom, advancing y and returning the total height. Each
 * clickable element registers a hot rectangle through AddHot, and that list is cleared at the
 * start of each render. Actions are wrapped by Do so the panel re-lays itself out after the host
 * acts. Menu openers keep the returned drop-down so losing focus does not hide the panel while the
 * menu is open. The panel subscribes to Engine.Changed in its constructor and unsubscribes in
 * Dispose.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DrariNex;

//  Panelin sahibi: tepsi uygulaması ya da self-test'in önizleme sahibi.

internal interface IPanelHost
{
    Engine Engine { get; }
    Config Config { get; }
    bool AutoStart { get; }
    /// <summary>
    /// When CanAutoStart is false the autostart switch is not drawn; when CanUninstall is false the
    /// last small button is dropped.
    /// </summary>
    bool CanAutoStart { get; }
    bool CanUninstall { get; }
    void ToggleRun();
    void Restart();
    void Test();
    void ToggleAutoStart();
    void ToggleRepair();
    void ToggleSmart();
    void ToggleNotify();
    /// <summary>
    /// The panel stores the returned drop-down to decide whether deactivation should hide it.
    /// </summary>
    ToolStripDropDown ShowMainMenu(Point screen);
    ToolStripDropDown ShowModeMenu(Point screen);
    ToolStripDropDown ShowDnsMenu(Point screen);
    void OpenLog();
    void OpenConfig();
    void OpenFolder();
    void Uninstall();
}

//  Tepsi simgesinin üstünde açılan durum paneli; her şey elle çizilir.

internal sealed class StatusPanel : PaintedForm
{
    /// <summary>
    /// Logical width, scaled through S before use.
    /// </summary>
    private const int W = 360;

    private readonly IPanelHost host;
    /// <summary>
    /// The most recently opened menu; OnDeactivate checks whether it is still visible.
    /// </summary>
    private ToolStripDropDown menu;

    public DateTime HiddenAt { get; private set; }

    public StatusPanel(IPanelHost host)
    {
        this.host = host;
        Text = App.Name;
        ShowInTaskbar = false;
        TopMost = true;
        // Height comes from measuring the content at the scaled width.
        ClientSize = new Size(S(W), Measure(S(W)));
        host.Engine.Changed += Reflow;
    }

    // Yükseklik içeriğe göre değişir; alt kenar yerinde kalır.
    public void Reflow()
    {
        if (IsDisposed) return;
        // Keeps the bottom edge fixed: with bottom 1000 and height growing from 400 to 450, Top
        // becomes 550, so the bottom stays at 1000.
        int bottom = Bottom;
        ClientSize = new Size(S(W), Measure(S(W)));
        // Only a visible panel is moved; ShowAboveTray positions a hidden one.
        if (Visible) Top = bottom - Height;
        Invalidate();
    }

    public void ShowAboveTray()
    {
        // Reflow runs first so Height is current when the position is computed.
        Reflow();
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Bottom-right of the primary screen's working area, inset by 12 scaled pixels.
        Location = new Point(wa.Right - Width - S(12), wa.Bottom - Height - S(12));
        Show();
        Activate();
        Native.SetForegroundWindow(Handle);
    }

    protected override void OnDeactivate(EventArgs e)
    {
        base.OnDeactivate(e);
        // Stays open while its own menu is visible; otherwise losing focus hides it.
        if (menu == null || !menu.Visible) Hide();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (!Visible) HiddenAt = DateTime.Now;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Escape) Hide();
        base.OnKeyDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        host.Engine.Changed -= Reflow;
        base.Dispose(disposing);
    }

    /// <summary>
    /// The clicked rectangle is ignored; Reflow follows because an action can change the text and
    /// the height.
    /// </summary>
    private Action<Rectangle> Do(Action action) => r => { action(); Reflow(); };

    /// <summary>
    /// The menu opens at the bottom-left of the clicked element, converted to screen coordinates.
    /// </summary>
    private Action<Rectangle> OpenMenu(Func<Point, ToolStripDropDown> show) => r => menu = show(PointToScreen(new Point(r.Left, r.Bottom)));

    protected override int Render(Graphics g, int w)
    {
        // Rebuilt on each render so rectangles from an earlier layout cannot catch clicks.
        hots.Clear();
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.Clear(Theme.Bg);
        var e = host.Engine;
        var c = host.Config;
        var state = Theme.StateColor(e.Health);
        int pad = S(18), y = S(18), iw = w - 2 * pad;

        Theme.DrawMark(g, new RectangleF(pad, y, S(36), S(36)), state, Theme.Text);
        // tw leaves 34 px for the 30 px menu button and a gap.
        int tx = pad + S(48), tw = w - tx - pad - S(34);
        Txt(g, App.Name, Theme.FHero, new Rectangle(tx, y - S(4), tw, S(24)), Theme.Text);
        Txt(g, e.StateText, Theme.FBodyBold, new Rectangle(tx, y + S(20), tw, S(20)), state);
        IconBtn(g, new Rectangle(w - pad - S(30), y, S(30), S(30)), "\uE712", "menu", OpenMenu(host.ShowMainMenu));
        y += S(52);

        // Only a non-empty Detail adds its wrapped height plus 4.
        if (!string.IsNullOrEmpty(e.Detail)) y += Wrap(g, e.Detail, Theme.FBody, new Rectangle(pad, y, iw, 0), Theme.Text) + S(4);
        Txt(g, "Son olay: " + (string.IsNullOrEmpty(e.LastEvent) ? "—" : e.LastEvent) + "  ·  Onarım: " + e.Repairs,
            Theme.FBody, new Rectangle(pad, y, iw, S(20)), Theme.Muted);
        y += S(32);

        var dns = Presets.FindDns(c.Dns);
        var last = Presets.FindDns(c.LastDns);
        y = Row(g, y, pad, iw, "Mod", Presets.FindMode(c.Mode).Name, "mode", OpenMenu(host.ShowModeMenu));
        // With no DNS set this shows "Otomatik", followed by the last used DNS name when one is
        // found.
        y = Row(g, y, pad, iw, "DNS", dns != null ? dns.Name : "Otomatik" + (last != null ? " · " + last.Name : ""), "dns", OpenMenu(host.ShowDnsMenu));
        y += S(6);

        if (host.CanAutoStart) y = Switch(g, y, pad, iw, "Windows açılınca başlat", host.AutoStart, "autostart", host.ToggleAutoStart);
        y = Switch(g, y, pad, iw, "Otomatik onarım", c.AutoRepair, "repair", host.ToggleRepair);
        y = Switch(g, y, pad, iw, "Akıllı mod (sırayla mod dene)", c.AutoMode, "smart", host.ToggleSmart);
        y = Switch(g, y, pad, iw, "Bildirimler", c.Notify, "notify", host.ToggleNotify);
        y += S(12);

        // At scale 1 with w = 360: iw = 324, bw = 308 * 3 / 10 = 92, mw = 324 - 200 = 124, and 92
        // + 8 + 124 + 8 + 92 = 324.
        int gap = S(8), bw = (iw - 2 * gap) * 3 / 10, mw = iw - 2 * (bw + gap), bh = S(36);
        Btn(g, new Rectangle(pad, y, bw, bh), e.Running ? "Durdur" : "Başlat", true, "run", Do(host.ToggleRun));
        Btn(g, new Rectangle(pad + bw + gap, y, mw, bh), "Yeniden başlat", false, "restart", Do(host.Restart));
        // Enabled only while the engine is running and no test is in progress.
        Btn(g, new Rectangle(pad + bw + mw + 2 * gap, y, bw, bh), e.Testing ? "Test ediliyor" : "Test et", false, "test", Do(host.Test),
            enabled: e.Running && !e.Testing);
        y += bh + gap;

        var small = new (string text, string id, Action act)[] { ("Günlük", "log", host.OpenLog), ("Ayarlar", "config", host.OpenConfig),
            ("Klasör", "folder", host.OpenFolder), ("Kaldır", "uninstall", host.Uninstall) };
        int sw = (iw - 3 * gap) / 4;
        // Uninstall is last, so shortening the loop by one drops only that button. Width at scale
        // 1: (324 - 24) / 4 = 75.
        for (int i = 0; i < small.Length - (host.CanUninstall ? 0 : 1); i++)
            Btn(g, new Rectangle(pad + i * (sw + gap), y, sw, S(30)), small[i].text, false, small[i].id, Do(small[i].act));
        y += S(30) + S(18);

        if (!Native.Win11)
            using (var p = new Pen(Theme.Border))
                g.DrawRectangle(p, 0, 0, w - 1, y - 1);
        return y;
    }

    private int Row(Graphics g, int y, int x, int width, string label, string value, string id, Action<Rectangle> click)
    {
        var r = new Rectangle(x, y, width, S(36));
        Theme.FillRound(g, r, S(9), IsHover(id) ? Theme.Hover : Theme.Surface);
        Txt(g, label, Theme.FBody, new Rectangle(r.X + S(12), y, S(60), r.Height), Theme.Muted);
        // Right-aligned between 72 px from the left and 32 px from the right, which leaves room
        // for the chevron glyph.
        Txt(g, value, Theme.FBodyBold, new Rectangle(r.X + S(72), y, r.Width - S(104), r.Height), Theme.Text, TextFormatFlags.Right);
        Txt(g, "\uE70D", Theme.FIcon, new Rectangle(r.Right - S(28), y, S(20), r.Height), Theme.Muted);
        AddHot(r, id, click);
        return r.Bottom + S(6);
    }

    private int Switch(Graphics g, int y, int x, int width, string label, bool on, string id, Action toggle)
    {
        var r = new Rectangle(x, y, width, S(30));
        Txt(g, label, Theme.FBody, new Rectangle(x, y, width - S(50), r.Height), Theme.Text);
        var track = new Rectangle(r.Right - S(40), y + S(5), S(40), S(20));
        // The hover colour applies only while the switch is off; on always shows the accent.
        Theme.FillRound(g, track, S(10), on ? Theme.Accent : IsHover(id) ? Theme.Hover : Theme.Surface2);
        using (var b = new SolidBrush(on ? Theme.AccentText : Theme.Muted))
            g.FillEllipse(b, on ? track.Right - S(17) : track.X + S(3), track.Y + S(3), S(14), S(14));
        // The whole row is clickable, not just the track.
        AddHot(r, id, Do(toggle));
        return r.Bottom;
    }
}
