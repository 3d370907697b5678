/*
 * Runs the bundled motor executable as a child process with arguments built from Config, and keeps
 * probing the configured test addresses over HTTP, keeping a Health state that the UI reads after
 * each Changed event. Start and Stop bump a generation counter under one lock, and every check or
 * repair takes a snapshot of it and drops its results once the snapshot no longer matches. A
 * one-shot Timer runs Check, which relaunches a dead motor, probes, and on failure hands over to
 * Repair. Repair walks a list of trial settings through Step, and each step relaunches the motor
 * and probes again. Trial settings stay in memory and reach the file only when a Step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace DrariNex;

internal enum Health { Ok, Repairing, Blocked, Off }

//  VallariaMotor'u seçili mod ve DNS ile çalıştırır, Discord erişimini düzenli test eder;
//  erişim giderse sırayla DNS önbelleği, DNS ve mod değiştirerek kendini onarır.

internal sealed class Engine
{
    /// <summary>
    /// Embedded resources whose names start with Payload are written to binDir with that prefix
    /// removed, so "payload/VallariaMotor.exe" becomes the Motor file that is launched from there.
    /// </summary>
    private const string Motor = "VallariaMotor.exe", Payload = "payload/";
    /// <summary>
    /// ProbeMs is the time limit given to each probe. RetryMs is the wait before the next check
    /// after a repair that tried every step and failed.
    /// </summary>
    private const int ProbeMs = 8000, RetryMs = 60000;

    private readonly Config cfg;
    private readonly string binDir;
    /// <summary>
    /// Captured on the thread that builds the engine. Raise posts Changed to this context so
    /// handlers run on that thread, and calls them directly when it is null.
    /// </summary>
    private readonly SynchronizationContext ui = SynchronizationContext.Current;
    /// <summary>
    /// Used one-shot only: every Change passes Timeout.Infinite as the period, and the finally
    /// block in Check sets the next due time.
    /// </summary>
    private readonly Timer timer;
    /// <summary>
    /// gate guards run, motor and every Launch or Kill. checkGate stops a second timer fire from
    /// entering Check while a check is still running.
    /// </summary>
    private readonly object gate = new object(), checkGate = new object();
    private Process motor;
    private int run;    // her Start/Stop'ta artar; eski bir denetim bunu görünce bırakır

    public Health Health { get; private set; } = Health.Off;
    public string Detail { get; private set; } = "";
    public int Ms { get; private set; } = -1;
    public bool Running { get; private set; }
    public int Repairs { get; private set; }
    public string LastEvent { get; private set; } = "";
    public bool Testing { get; private set; }
    public event Action Changed;

    public Engine(Config cfg, string binDir)
    {
        this.cfg = cfg;
        this.binDir = binDir;
        timer = new Timer(_ => Check());
    }

    /// <summary>
    /// Picks the DNS preset in this order: an explicit cfg.Dns, then cfg.LastDns (which Repair sets
    /// while trying servers), then the first preset. With son_dns = adguard and no usable dns
    /// value, the adguard entry is used.
    /// </summary>
    private DnsServer UsedDns => Presets.FindDns(cfg.Dns) ?? Presets.FindDns(cfg.LastDns) ?? Presets.Dnses[0];

    public string Args
    {
        get
        {
            var d = UsedDns;
            // The IPv4 and IPv6 addresses both use the preset's single Port.
            string dns = $"--dns-addr {d.V4} --dns-port {d.Port} --dnsv6-addr {d.V6} --dnsv6-port {d.Port}";
            if (cfg.HasCustomArgs) return cfg.CustomArgs.Contains("--dns-addr") ? cfg.CustomArgs : cfg.CustomArgs + " " + dns;
            string args = Presets.FindMode(cfg.Mode).Args + " " + dns;
            return string.IsNullOrWhiteSpace(cfg.ExtraArgs) ? args : args + " " + cfg.ExtraArgs;
        }
    }

    public string StateText => Health switch
    {
        Health.Ok => $"Discord erişimi açık · {Ms} ms",
        Health.Repairing => "Onarılıyor…",
        Health.Blocked => "Discord'a erişilemiyor",
        _ => "Kapalı"
    };

    /// <summary>
    /// Sets every displayed property at once and raises Changed, without touching the motor or the
    /// timer.
    /// </summary>
    public void Demo(Health health, string detail, int ms, bool running, int repairs, string lastEvent, bool testing)
    {
        Running = running; Repairs = repairs; Testing = testing;
        Set(health, detail, ms, lastEvent);
    }

    public void Start()
    {
        lock (gate)
        {
            // Bumping the generation makes any check or repair still running from an earlier start
            // drop its results.
            run++;
            Running = true;
            // A failed extraction is only logged, and Launch still tries whatever files are
            // already in binDir.
            try { Extract(); }
            catch (Exception ex) { Log.Write("Motor dosyaları çıkarılamadı: " + ex.Message); }
            Launch();
            Set(Health.Repairing, "Erişim test ediliyor", -1, "Başlatıldı");
            // Runs the first check at once; each later check is scheduled by Check itself.
            timer.Change(0, Timeout.Infinite);
        }
    }

    public void Stop()
    {
        lock (gate)
        {
            // A check already running sees the new generation, so it sets no Health. Because
            // Running is now false, it also does not reschedule the timer.
            run++;
            Running = false;
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            Kill();
        }
        Log.Write("Motor durduruldu");
        // Runs outside the lock, after the motor process is gone.
        Set(Health.Off, "", -1, "Durduruldu");
    }

    public void Restart()
    {
        // Two generation bumps. A check still running at this point finds its generation stale,
        // and because Running is true again its finally block fires the timer at once for a fresh
        // check.
        Stop();
        Start();
    }

    /// <summary>
    /// Fires a check now. If a check is already running, TryEnter fails and this request is
    /// dropped, and the running check's own rescheduling stays in effect.
    /// </summary>
    public void Test() => timer.Change(0, Timeout.Infinite);

    private void Extract()
    {
        Directory.CreateDirectory(binDir);
        var asm = Assembly.GetExecutingAssembly();
        foreach (var name in asm.GetManifestResourceNames().Where(n => n.StartsWith(Payload)))
        {
            using var rs = asm.GetManifestResourceStream(name);
            using var ms = new MemoryStream();
            rs.CopyTo(ms);
            var data = ms.ToArray();
            string path = Path.Combine(binDir, name.Substring(Payload.Length));
            // A file is rewritten only when it is missing or its bytes differ, so unchanged files
            // are left untouched on each start.
            if (!File.Exists(path) || !File.ReadAllBytes(path).SequenceEqual(data)) File.WriteAllBytes(path, data);
        }
    }

    private void Launch()
    {
        // Callers hold gate. Killing first means at most one motor process is tracked. If
        // Process.Start throws, motor stays null, and the next Check sees that and launches again.
        Kill();
        try
        {
            motor = Process.Start(new ProcessStartInfo(Path.Combine(binDir, Motor), Args)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = binDir
            });
            Log.Write("Motor başlatıldı: " + Args);
        }
        catch (Exception ex) { Log.Write("Motor başlatılamadı: " + ex.Message); }
    }

    private void Kill()
    {
        if (motor == null) return;
        try
        {
            if (!motor.HasExited) motor.Kill();
            // Waits at most 3 seconds. Errors from a process that is already gone are ignored, so
            // motor is still disposed and cleared.
            motor.WaitForExit(3000);
        }
        catch { }
        motor.Dispose();
        motor = null;
    }

    private void Check()
    {
        // Does not block: a timer fire or Test call that overlaps a running check returns here.
        if (!Monitor.TryEnter(checkGate)) return;
        // gen ties this pass to the current Start. next is the normal delay in milliseconds; for
        // example, test_araligi_sn = 45 gives 45000.
        int gen = run, next = cfg.CheckInterval * 1000;
        try
        {
            if (!Running) return;
            // Testing together with Raise lets the UI show that a check is in progress; the tray
            // menu disables its test item while it is set.
            Testing = true;
            Raise();
            lock (gate)
                if (gen == run && (motor == null || motor.HasExited))
                {
                    Log.Write("Motor çalışmıyor, yeniden başlatılıyor");
                    Launch();
                }
            // Tüm yöntemler denendikten sonraki deneme doğrudan onarımdır.
            int ms = Health == Health.Blocked && cfg.AutoRepair ? -1 : Probe.HttpAll(cfg.CheckUrls, ProbeMs);
            // A Stop or Restart during the probe makes this result stale; the finally block still
            // runs.
            if (gen != run) return;
            if (ms >= 0)
            {
                // Logged only on the change into Ok, not on every successful check.
                if (Health != Health.Ok) Log.Write($"Discord erişimi açık ({ms} ms)");
                Set(Health.Ok, "", ms);
            }
            else if (!cfg.AutoRepair)
            {
                Log.Write("Discord'a erişilemiyor (otomatik onarım kapalı)");
                Set(Health.Blocked, "Otomatik onarım kapalı", -1, "Discord'a erişilemiyor");
            }
            else if (!Repair(gen)) next = RetryMs;
        }
        finally
        {
            Testing = false;
            lock (gate)
                if (Running) timer.Change(gen == run ? next : 0, Timeout.Infinite);
            Monitor.Exit(checkGate);
            // Testing is already cleared, so this last Raise shows that the check has finished.
            Raise();
        }
    }

    // Onarım sırası: DNS önbelleği, (dns = auto ise) diğer DNS'ler, (akıllı modda) diğer modlar.
    // İlk başarıda durur; hepsi olmazsa kullanıcının kendi modu ve DNS'i geri gelir. false = erişim yok.
    private bool Repair(int gen)
    {
        // Snapshots of the user's settings, restored at the end if no step works.
        string mode = cfg.Mode, lastDns = cfg.LastDns, dnsInUse = UsedDns.Id;
        Log.Write("Discord'a erişilemiyor, onarım başlıyor");
        Set(Health.Repairing, "DNS önbelleği temizleniyor", -1, "Discord'a erişilemiyor");
        // Flushes the system DNS resolver cache. The first step below has an empty apply, so it
        // only relaunches the motor and probes after this flush.
        Probe.FlushDns();

        var steps = new List<(string text, Action apply)> { ("DNS önbelleği temizlendi", () => { }) };
        // Only with dns = auto: each preset except the one in use is tried by setting LastDns,
        // which UsedDns then falls back to.
        if (cfg.Dns == "auto")
            steps.AddRange(Presets.Dnses.Where(d => d.Id != dnsInUse)
                .Select(d => ("DNS deneniyor: " + d.Name, (Action)(() => cfg.LastDns = d.Id))));
        // With smart mode on, each other mode is tried, and the original LastDns is restored first
        // so mode trials run with the user's DNS. With default settings this gives the cache step,
        // three DNS steps and three mode steps, as the ladder test expects.
        if (cfg.AutoMode)
            steps.AddRange(Presets.Modes.Where(m => m.Id != mode)
                .Select(m => ("Mod deneniyor: " + m.Name, (Action)(() => { cfg.LastDns = lastDns; cfg.Mode = m.Id; }))));

        foreach (var (text, apply) in steps)
        {
            // A Stop or Restart ends the ladder before the next trial is applied.
            if (gen != run) break;
            apply();
            if (Step(gen, text)) return true;
        }
        lock (gate)
        {
            if (gen != run) { cfg.Reload(); return true; }   // kullanıcı durdurdu ya da yeni seçim yaptı: kayıtlı ayarlar geçerli
            cfg.Mode = mode;
            cfg.LastDns = lastDns;
            // Relaunches with the restored settings, so the motor does not keep running on the
            // last trial.
            Launch();
        }
        Log.Write("Tüm yöntemler denendi, erişim sağlanamadı; 1 dk sonra tekrar");
        Set(Health.Blocked, "Tüm yöntemler denendi · 1 dk sonra tekrar", -1, "Erişim sağlanamadı");
        return false;
    }

    // Motoru o anki ayarlarla yeniden başlatıp tekrar test eder; erişim gelirse seçimi kaydeder.
    private bool Step(int gen, string text)
    {
        Log.Write(text);
        Set(Health.Repairing, text);
        lock (gate)
        {
            // A stale generation means another Start now owns the motor, and this trial must not
            // replace it.
            if (gen != run) return false;
            Launch();
        }
        // Gives the new motor one second to start before probing.
        Thread.Sleep(1000);
        int ms = Probe.HttpAll(cfg.CheckUrls, ProbeMs);
        if (ms < 0 || gen != run) return false;
        Repairs++;
        // Saving here is what makes a working trial's Mode or LastDns permanent. Failed trials are
        // never saved.
        cfg.Save();
        Log.Write($"Onarıldı: {text} ({ms} ms)");
        // LastEvent becomes the text of the step that worked.
        Set(Health.Ok, "", ms, text);
        return true;
    }

    private void Set(Health health, string detail, int ms = -1, string lastEvent = null)
    {
        Health = health;
        Detail = detail;
        Ms = ms;
        // A null lastEvent keeps the previous value, so routine Ok updates do not erase the last
        // notable event.
        if (lastEvent != null) LastEvent = lastEvent;
        Raise();
    }

    private void Raise()
    {
        if (ui == null) Changed?.Invoke();
        else ui.Post(_ => Changed?.Invoke(), null);
    }
}
