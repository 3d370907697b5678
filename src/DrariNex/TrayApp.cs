/*
 * Hosts the tray icon and status panel on the WinForms thread and owns one Engine built from the
 * saved Config. Engine state changes arrive through Changed, already marshalled to this thread,
 * and refresh the icon, tooltip and balloon notifications. Menu and panel actions go through the
 * IPanelHost methods, which edit Config, save it, and start, stop or restart the engine. Mode and
 * DNS choices reload the file first, so unsaved repair trials are dropped. Messages from a second
 * instance either show the panel or quit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DrariNex;

//  Tepsi uygulaması: motoru çalıştırır, simgeyi ve paneli yönetir, panelin sahibidir.

internal sealed class TrayApp : ApplicationContext, IPanelHost
{
    /// <summary>
    /// Captured in the constructor, which must run on the UI thread. Menu disposal and instance
    /// messages are posted back through it.
    /// </summary>
    private readonly SynchronizationContext ui = SynchronizationContext.Current;
    private readonly NotifyIcon tray;
    private readonly StatusPanel panel;
    private readonly Dictionary<Health, Icon> icons;
    /// <summary>
    /// Cached result of Installer.TaskExists; set it to null to force a fresh query.
    /// </summary>
    private bool? autoStart;
    /// <summary>
    /// True from a Blocked state until the next Ok, so each loss of access and each recovery is
    /// announced only once.
    /// </summary>
    private bool lost;

    public Engine Engine { get; }
    public Config Config { get; }
    public bool AutoStart => autoStart ??= Installer.TaskExists();
    public bool CanAutoStart => Installer.IsInstalledCopy;
    public bool CanUninstall => Installer.IsInstalledCopy;

    public TrayApp(Options opt, Instance single)
    {
        // On a first run the defaults are written to disk, so the file exists for OpenConfig and
        // for later reloads.
        bool fresh = !File.Exists(App.ConfigPath);
        Config = Config.Load(App.ConfigPath);
        if (fresh) Config.Save();
        Log.Write($"{App.Name} {App.Version} başladı ({App.DataDir})");
        if (opt.AutoStart && !Config.AutoStart)
        {
            Log.Write("otomatik_baslat kapalı, çıkılıyor");
            // The exit is posted rather than called, so it runs from the message loop. Engine,
            // panel and tray stay null, which ExitThreadCore checks for, and no motor files are
            // extracted.
            ui.Post(_ => ExitThread(), null);
            return;
        }

        Engine = new Engine(Config, App.BinDir);
        panel = new StatusPanel(this);
        int size = SystemInformation.SmallIconSize.Width;
        // One icon per Health value, drawn at the system small-icon size.
        icons = Enum.GetValues(typeof(Health)).Cast<Health>().ToDictionary(h => h, h => Icon.FromHandle(Theme.RenderMark(size, h).GetHicon()));
        tray = new NotifyIcon { Visible = true };
        tray.MouseClick += (s, e) =>
        {
            if (e.Button == MouseButtons.Right) ShowMainMenu(Cursor.Position);
            else if (panel.Visible) panel.Hide();
            else if ((DateTime.Now - panel.HiddenAt).TotalMilliseconds > 300) panel.ShowAboveTray();
        };
        Engine.Changed += UpdateTray;
        // Instance messages arrive on another thread and are posted to the UI thread. Messages
        // other than "show" and "quit" are ignored.
        single.Received += msg => ui.Post(_ => { if (msg == "show") panel.ShowAboveTray(); else if (msg == "quit") ExitThread(); }, null);
        // Shows the Off state before Start changes it.
        UpdateTray();
        Engine.Start();

        if (opt.Welcome)
        {
            panel.ShowAboveTray();
            tray.ShowBalloonTip(5000, App.Name + " çalışıyor", "Discord erişimini arka planda açık tutar. Sağ alttaki simgeden yönetilir.", ToolTipIcon.Info);
        }
    }

    private void UpdateTray()
    {
        var h = Engine.Health;
        tray.Icon = icons[h];
        string tip = App.Name + " · " + Engine.StateText;
        // NotifyIcon text is limited to 63 characters, so longer tips are cut at that length.
        tray.Text = tip.Length > 63 ? tip.Substring(0, 63) : tip;
        if (h == Health.Blocked && !lost) Notify("Discord'a erişilemiyor", Engine.Detail);
        else if (h == Health.Ok && lost) Notify("Discord erişimi geri geldi", Engine.StateText);
        // Repairing and Off leave lost unchanged. The sequence Ok, Repairing, Blocked gives one
        // notice; Blocked, Repairing, Blocked stays quiet; the next Ok announces the recovery.
        if (h == Health.Blocked || h == Health.Ok) lost = h == Health.Blocked;
    }

    private void Notify(string title, string text)
    {
        if (Config.Notify) tray.ShowBalloonTip(5000, title, text, ToolTipIcon.None);
    }

    protected override void ExitThreadCore()
    {
        // Engine is null only after the early autostart exit in the constructor.
        if (Engine != null)
        {
            // Stopping the engine kills the motor process before the tray is removed.
            Engine.Stop();
            Log.Write("Çıkış");
            tray.Visible = false;
            tray.Dispose();
            panel.Dispose();
        }
        base.ExitThreadCore();
    }

    public void ToggleRun()
    {
        if (Engine.Running) Engine.Stop();
        else Engine.Start();
    }

    public void Restart()
    {
        // Reloads first, so hand edits to the settings file take effect on restart.
        Config.Reload();
        Engine.Restart();
    }

    public void Test() => Engine.Test();

    public void ToggleAutoStart()
    {
        // The new value is based on whether the task exists, not on the stored flag.
        Config.AutoStart = !AutoStart;
        if (Config.AutoStart) Installer.CreateTask();
        else Installer.DeleteTask();
        // Clears the cache, so the next read of AutoStart queries the task again.
        autoStart = null;
        Save("otomatik_baslat");
    }

    public void ToggleRepair()
    {
        Config.AutoRepair = !Config.AutoRepair;
        Save("otomatik_onarim");
    }

    public void ToggleSmart()
    {
        Config.AutoMode = !Config.AutoMode;
        Save("akilli_mod");
    }

    public void ToggleNotify()
    {
        Config.Notify = !Config.Notify;
        Save("bildirim");
    }

    private void Save(string key)
    {
        Config.Save();
        Log.Write("Ayar değişti: " + key);
    }

    // Mod ya da DNS seçimi kaydedilir ve motor yeni parametrelerle yeniden başlar.
    private void Choose(string key, Action set)
    {
        // Reload discards values a repair set in memory but never saved, such as a trial LastDns,
        // before the new choice is saved along with the rest of the settings.
        Config.Reload();
        set();
        Save(key);
        Engine.Restart();
    }

    public ToolStripDropDown ShowMainMenu(Point screen)
    {
        var m = new ContextMenuStrip();
        m.Items.Add("Paneli göster", null, (s, e) => panel.ShowAboveTray());
        m.Items.Add(Engine.Running ? "Durdur" : "Başlat", null, (s, e) => ToggleRun());
        m.Items.Add("Yeniden başlat", null, (s, e) => Restart());
        // Disabled while the engine is stopped or a check is in progress.
        m.Items.Add("Şimdi test et", null, (s, e) => Test()).Enabled = Engine.Running && !Engine.Testing;
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Günlüğü aç", null, (s, e) => OpenLog());
        m.Items.Add("Ayarları aç", null, (s, e) => OpenConfig());
        m.Items.Add("Klasörü aç", null, (s, e) => OpenFolder());
        if (CanUninstall) m.Items.Add("Kaldır", null, (s, e) => Uninstall());
        m.Items.Add(new ToolStripSeparator());
        m.Items.Add("Çıkış", null, (s, e) => ExitThread());
        // Returns the menu so callers, tests included, can click its items.
        return Show(m, screen);
    }

    public ToolStripDropDown ShowModeMenu(Point screen)
    {
        var m = new ContextMenuStrip();
        foreach (var mode in Presets.Modes)
            Item(m, mode.Name + " — " + mode.Desc, Config.Mode == mode.Id, () => Choose("mod", () => Config.Mode = mode.Id));
        return Show(m, screen);
    }

    public ToolStripDropDown ShowDnsMenu(Point screen)
    {
        var m = new ContextMenuStrip();
        Item(m, "Otomatik", Config.Dns == "auto", () => Choose("dns", () => Config.Dns = "auto"));
        foreach (var d in Presets.Dnses)
            Item(m, d.Name + " · " + d.V4, Config.Dns == d.Id, () => Choose("dns", () => Config.Dns = d.Id));
        return Show(m, screen);
    }

    private static void Item(ContextMenuStrip m, string text, bool check, Action click)
    {
        ((ToolStripMenuItem)m.Items.Add(text, null, (s, e) => click())).Checked = check;
    }

    private ToolStripDropDown Show(ContextMenuStrip m, Point screen)
    {
        m.BackColor = Theme.Surface;
        m.ForeColor = Theme.Text;
        // Disposal is posted, so it runs after the Closed event has finished rather than inside
        // it.
        m.Closed += (s, e) => ui.Post(_ => m.Dispose(), null);
        m.Show(screen);
        return m;
    }

    public void OpenLog() => Shell(App.LogPath);
    public void OpenConfig() => Shell(App.ConfigPath);
    public void OpenFolder() => Shell(App.DataDir);

    private static void Shell(string path)
    {
        // Opens the path with the shell's default handler; failures are only logged.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Write("Açılamadı: " + path + " (" + ex.Message + ")"); }
    }

    public void Uninstall()
    {
        Log.Write("Kaldırma başlatılıyor");
        // Starts this executable again as a separate process with --uninstall; the current
        // instance keeps running.
        Process.Start(App.ExePath, "--uninstall");
    }
}
