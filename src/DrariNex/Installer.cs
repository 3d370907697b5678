/*
 * Installs the running executable into a folder under Program Files and registers a logon task
 * that starts the installed copy with highest privileges, so it runs elevated without a UAC
 * prompt. Uninstall removes the task and the folder. Setup and uninstall both begin with
 * QuitRunning, which stops the running instance and the named engine processes. Setup then creates
 * the folder, migrates and removes the OldName install, copies the exe, creates the task only if
 * the loaded config enables autostart, and launches the copy with --welcome. Every task operation
 * goes through Schtasks, which blocks until schtasks.exe exits and returns its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace DrariNex;

//  Kurulum: Program Files\DrariNex'e kopyalar, oturum açılışında yönetici haklarıyla çalışan
//  "DrariNex" görevini (UAC sormadan başlamak için) schtasks ile kurar; kaldırma hepsini geri alır.

internal static class Installer
{
    /// <summary>
    /// TaskName equals App.Name, so the task and the install folder share one name. OldName is the
    /// task and folder name that TakeOverOld migrates from and deletes.
    /// </summary>
    private const string TaskName = App.Name, OldName = "DPI Bekçisi";

    internal const string SetupTitle = "DrariNex kurulsun mu?",
        SetupSub = "Discord ve engelli siteleri pencere açmadan, arka planda açık tutar; bozulunca kendini onarır.";
    internal static readonly string[] SetupBullets =
    {
        "Windows açılınca kendiliğinden başlar, UAC sormaz", "Discord erişimini düzenli test eder, bozulursa DNS/mod değiştirip düzeltir",
        "Sağ alttaki Vallaria simgesinden yönetilir", "!Eski .cmd pencereleri kapatılır, DPI Bekçisi varsa kaldırılır (ayarları taşınır)"
    };

    private static string ProgramFiles => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    /// <summary>
    /// GetFullPath normalizes the path so the string comparison in IsInstalledCopy is reliable.
    /// </summary>
    public static string Dir => Path.GetFullPath(Path.Combine(ProgramFiles, App.Name));
    public static string InstalledExe => Path.Combine(Dir, App.Name + ".exe");

    /// <summary>
    /// The comparison ignores case because Windows paths are case-insensitive.
    /// </summary>
    public static bool IsInstalledCopy => string.Equals(Path.GetFullPath(App.ExePath), InstalledExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false when no installed copy exists; otherwise it reads both files fully into memory
    /// and compares them byte by byte.
    /// </summary>
    public static bool InstalledMatchesSelf() =>
        File.Exists(InstalledExe) && File.ReadAllBytes(InstalledExe).SequenceEqual(File.ReadAllBytes(App.ExePath));

    /// <summary>
    /// schtasks /Query exits with 0 only when the named task exists.
    /// </summary>
    public static bool TaskExists() => Schtasks($"/Query /TN \"{TaskName}\"") == 0;

    /// <summary>
    /// The inner escaped quotes keep an install path with spaces as one command. /F overwrites an
    /// existing task, so calling this again is harmless.
    /// </summary>
    public static void CreateTask() =>
        Schtasks($"/Create /TN \"{TaskName}\" /TR \"\\\"{InstalledExe}\\\" --autostart\" /SC ONLOGON /RL HIGHEST /F");

    public static void DeleteTask() => Schtasks($"/Delete /TN \"{TaskName}\" /F");

    // Görev üzerinden başlatmak yönetici haklarını UAC sormadan verir.
    public static int LaunchInstalled()
    {
        // Without the task the exe is started directly. The method returns 0 on either path.
        if (TaskExists()) Schtasks($"/Run /TN \"{TaskName}\"");
        else Process.Start(InstalledExe);
        return 0;
    }

    public static int RunSetup()
    {
        // Cancelling also returns 0, the same code as a successful install.
        if (!DarkDialog.Ask(SetupTitle, SetupSub, SetupBullets, "Kur ve başlat", "Vazgeç")) return 0;
        try
        {
            // The copy must stop first because Windows locks a running exe, and the overwrite
            // below would fail.
            QuitRunning();
            Directory.CreateDirectory(Dir);
            // Runs after CreateDirectory because it copies into Dir. It also runs before
            // Config.Load, so migrated settings decide AutoStart.
            TakeOverOld();
            File.Copy(App.ExePath, InstalledExe, true);
            // The config is read from the install folder, so a migrated ayarlar.ini counts.
            if (Config.Load(Path.Combine(Dir, "ayarlar.ini")).AutoStart) CreateTask();
            Process.Start(InstalledExe, "--welcome");
            return 0;
        }
        catch (Exception ex)
        {
            // Any failing step lands here, and earlier steps are not rolled back.
            DarkDialog.Info("Kurulum tamamlanamadı", ex.Message, danger: true);
            return 1;
        }
    }

    public static int RunUninstall()
    {
        if (!DarkDialog.Ask("DrariNex kaldırılsın mı?", "Arka plandaki koruma durur; Discord yeniden engellenebilir.",
            new[] { "Çalışan kopya ve motor kapatılır", "Başlangıç görevi ve kurulum klasörü silinir" }, "Kaldır", "Vazgeç", danger: true)) return 0;
        QuitRunning();
        if (TaskExists()) DeleteTask();
        try { if (Directory.Exists(Dir)) Directory.Delete(Dir, true); }
        catch (Exception)
        {
            // Çalışan exe Windows'ta kilitlidir: klasörü biraz sonra cmd siler.
            Process.Start(new ProcessStartInfo("cmd", $"/c timeout /t 3 /nobreak >nul & rmdir /s /q \"{Dir}\"") { UseShellExecute = false, CreateNoWindow = true });
        }
        DarkDialog.Info("DrariNex kaldırıldı", "Görev ve kurulum klasörü silindi.");
        return 0;
    }

    // Çalışan kopyayı kapatır, eski motor süreçlerini (eski .cmd pencerelerinin motorları) sonlandırır.
    private static void QuitRunning()
    {
        if (Instance.IsRunning())
        {
            Instance.SignalQuit();
            // Polls up to 50 × 100 ms = 5 s for the instance to exit, then continues either way.
            for (int i = 0; i < 50 && Instance.IsRunning(); i++) Thread.Sleep(100);
        }
        // Kill errors are swallowed, for example when a process has already exited. Each kill
        // waits at most 3 s.
        foreach (var p in new[] { "VallariaMotor", "goodbyedpi" }.SelectMany(Process.GetProcessesByName))
            try { p.Kill(); p.WaitForExit(3000); } catch { }
    }

    // DPI Bekçisi'nin ayarları bizde yoksa bizim olur; görevi ve klasörü kaldırılır.
    private static void TakeOverOld()
    {
        string old = Path.Combine(ProgramFiles, OldName), ini = Path.Combine(old, "ayarlar.ini"), ours = Path.Combine(Dir, "ayarlar.ini");
        // Copies the old settings only when we have none, so existing settings always win.
        if (File.Exists(ini) && !File.Exists(ours)) File.Copy(ini, ours);
        if (Schtasks($"/Query /TN \"{OldName}\"") == 0) Schtasks($"/Delete /TN \"{OldName}\" /F");
        // Errors from deleting the task or the folder propagate to the catch in RunSetup.
        if (Directory.Exists(old)) Directory.Delete(old, true);
    }

    private static int Schtasks(string args)
    {
        // No window is shown, and the caller blocks until schtasks finishes.
        using var p = Process.Start(new ProcessStartInfo("schtasks", args) { UseShellExecute = false, CreateNoWindow = true });
        p.WaitForExit();
        return p.ExitCode;
    }
}
