/*
 * End-to-end tests that run the real Engine against the local Server. They check the motor
 * process, found by its command line, and the repair steps as written to the log. The server's
 * Answer function decides which probe requests succeed, and so how far the repair ladder gets.
 * TrayAndSetup builds TrayApp on the shared UI thread, or launches the program through mono, to
 * check menus, instance messages, autostart, installation and uninstallation.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DrariNex.Tests
{
    public class EngineRuns
    {
        /// <summary>
        /// Expected log lines, joined with "|" as Ladder returns them: the start of a repair, the
        /// three DNS trials under default settings, and the closing line once every trial has
        /// failed.
        /// </summary>
        const string Begin = "Discord'a erişilemiyor, onarım başlıyor|DNS önbelleği temizlendi", End = "|Tüm yöntemler denendi, erişim sağlanamadı; 1 dk sonra tekrar",
            Dnses = "|DNS deneniyor: Yandex 2|DNS deneniyor: AdGuard|DNS deneniyor: OpenDNS";

        /// <summary>
        /// Each test gets its own directory, log and config, with test_adresi pointing at srv, and
        /// the engine starts at once.
        /// </summary>
        static Engine Start(Server srv, string ini, out Config c, out string dir)
        {
            dir = H.Temp();
            Log.Init(Path.Combine(dir, "gunluk.txt"));
            c = H.Cfg(dir, "test_adresi = " + srv.Url + "\n" + ini);
            var e = new Engine(c, Path.Combine(dir, "bin"));
            e.Start();
            return e;
        }

        // Onarımın adımları, günlükteki sırasıyla (motor satırları ve süreler hariç).
        static string Ladder(Engine e, Health end, string dir)
        {
            // Waits for the wanted Health with no check in flight, so the log is complete.
            Assert.True(H.Until(() => e.Health == end && !e.Testing, 60000));
            // Drops the fixed 21-character prefix of each log line and any " (N ms)" timing, so
            // lines can be compared exactly.
            var steps = File.ReadAllLines(Path.Combine(dir, "gunluk.txt")).Select(l => Regex.Replace(l.Substring(21), @" \(\d+ ms\)", ""));
            // Motor lines depend on arguments and timing, so they are left out.
            return string.Join("|", steps.Where(l => !l.StartsWith("Motor")));
        }

        [Fact]
        public void StartRunsMotorWithArgsRestartsItAndStopEndsIt()
        {
            using var srv = new Server();
            var e = Start(srv, "", out _, out var dir);
            Assert.True(H.Until(() => e.Health == Health.Ok && e.Ms >= 0));
            // Exactly one motor runs, with the engine's current Args.
            Assert.Single(H.Procs(dir + "/bin/VallariaMotor.exe " + e.Args));
            // Kills the motor from outside the engine; the next check must notice the dead process
            // and relaunch it.
            H.Kill(dir + "/bin");
            // Test is called repeatedly because a call made while a check holds checkGate is
            // dropped.
            Assert.True(H.Until(() => { e.Test(); Thread.Sleep(300); return H.Procs(dir + "/bin/VallariaMotor.exe").Length == 1; }));
            Assert.Contains("Motor çalışmıyor, yeniden başlatılıyor", File.ReadAllText(Path.Combine(dir, "gunluk.txt")));
            e.Stop();
            // No process under dir remains after Stop.
            Assert.Empty(H.Procs(dir));
            Assert.Equal((Health.Off, "Durduruldu"), (e.Health, e.LastEvent));
        }

        [Fact]
        public void RepairStopsAtFirstWorkingStepAndSavesIt()
        {
            // Requests 1 to 3 fail: the first check, the cache step and the first DNS trial.
            // Request 4, during the second DNS trial, succeeds, so the ladder stops there.
            using var srv = new Server { Answer = n => n >= 4 };
            var e = Start(srv, "", out var c, out var dir);
            Assert.Equal(Begin + "|DNS deneniyor: Yandex 2|DNS deneniyor: AdGuard|Onarıldı: DNS deneniyor: AdGuard", Ladder(e, Health.Ok, dir));
            Assert.Equal((1, "DNS deneniyor: AdGuard"), (e.Repairs, e.LastEvent));
            e.Stop();
            var saved = Config.Load(c.FilePath);
            // Only the working trial is saved: LastDns becomes adguard and the mode stays at its
            // default.
            Assert.Equal(("adguard", "turkiye"), (saved.LastDns, saved.Mode));
        }

        [Fact]
        public void RepairTriesEverythingThenRestoresUsersChoice()
        {
            // Every request fails, so the whole ladder runs.
            using var srv = new Server { Answer = n => false };
            var e = Start(srv, "", out var c, out var dir);
            Assert.True(H.Until(() => e.Health == Health.Blocked && !e.Testing, 60000));
            // After the failure, the motor runs again with the user's restored settings.
            Assert.Single(H.Procs(dir + "/bin/VallariaMotor.exe " + e.Args));
            // Three mode trials follow the DNS trials, one for each mode except the default.
            Assert.Equal(Begin + Dnses + "|Mod deneniyor: Türkiye · Alternatif|Mod deneniyor: Modern (-9)|Mod deneniyor: Uyumlu (-5)" + End,
                Ladder(e, Health.Blocked, dir));
            // Trial settings are rolled back in memory, and no repair is counted.
            Assert.Equal(("turkiye", "", "Tüm yöntemler denendi · 1 dk sonra tekrar", "Erişim sağlanamadı", 0), (c.Mode, c.LastDns, e.Detail, e.LastEvent, e.Repairs));
            e.Stop();
        }

        [Fact]
        public void RepairLeftByStopOrUsersChoiceDropsItsTrials()
        {
            using var srv = new Server { Answer = n => false };
            // Smart mode is off and LastDns is empty, so only DNS trials run and the rollback can
            // be checked against "".
            var e = Start(srv, "akilli_mod = 0\nson_dns =", out var c, out _);
            Assert.True(H.Until(() => e.Detail.StartsWith("DNS deneniyor")));
            // Stops while a DNS trial is under way.
            e.Stop();
            Assert.True(H.Until(() => !e.Testing));
            // The abandoned repair reloaded the saved config, which cleared the trial LastDns.
            Assert.Equal("", c.LastDns);
            e.Start();
            // Catches the new repair right after the cache flush, before any trial.
            Assert.True(H.Until(() => e.Detail == "DNS önbelleği temizlendi"));
            c.Mode = "uyumlu";
            // The user's choice is saved to the file. Restart then abandons the repair, and the
            // repair's Reload must keep this choice.
            c.Save();
            e.Restart();
            Assert.True(H.Until(() => e.Health == Health.Blocked && !e.Testing, 60000));
            Assert.Equal("uyumlu", c.Mode);
            e.Stop();
        }

        [Theory]
        [InlineData("otomatik_onarim = 0", "Discord'a erişilemiyor (otomatik onarım kapalı)")]
        [InlineData("dns = opendns\nakilli_mod = 0", Begin + End)]
        [InlineData("akilli_mod = 0", Begin + Dnses + End)]
        public void RepairSkipsWhatSettingsTurnOff(string ini, string steps)
        {
            using var srv = new Server { Answer = n => false };
            var e = Start(srv, ini, out _, out var dir);
            Assert.Equal(steps, Ladder(e, Health.Blocked, dir));
            e.Stop();
        }
    }

    public class TrayAndSetup
    {
        static Ui Tray(Server srv)
        {
            // A new directory per test, so the settings written next and the app's files do not
            // leak between tests.
            App.DataDir = H.Temp();
            // An empty son_dns and a test address served by srv.
            File.WriteAllText(App.ConfigPath, "son_dns =\ntest_adresi = " + srv.Url);
            return new Ui("--dev");
        }

        [Fact]
        public void TrayRunsMotorAppliesMenuChoiceAndToggles()
        {
            using var srv = new Server();
            var ui = Tray(srv);
            var app = ui.App;
            Assert.True(H.Until(() => app.Engine.Health == Health.Ok));
            // The motor starts with the default mode's arguments.
            Assert.Single(H.Procs(App.BinDir + "/VallariaMotor.exe -f 2 -e 2 --set-ttl 5"));
            Ui.Do(() =>
            {
                app.Config.LastDns = "adguard";     // bir onarım denemesinin kaydedilmemiş seçimi
                var menu = app.ShowModeMenu(Point.Empty);
                // Item 1 is the second mode in Presets.Modes; Choose reloads the config, sets the
                // mode, saves and restarts.
                menu.Items[1].PerformClick();
                menu.Close();
            });
            Assert.Contains("mod = turkiye2", File.ReadAllText(App.ConfigPath));
            // The reload in Choose dropped the unsaved trial LastDns before saving.
            Assert.DoesNotContain("son_dns = adguard", File.ReadAllText(App.ConfigPath));
            // The motor restarted with the chosen mode's arguments.
            Assert.True(H.Until(() => H.Procs(App.BinDir + "/VallariaMotor.exe -5 --set-ttl 5 ").Length == 1));
            Ui.Do(app.ToggleRun);
            // Stopping through the tray ends the motor at once.
            Assert.Empty(H.Procs(App.BinDir));
            Assert.Equal(Health.Off, app.Engine.Health);
            Ui.Do(app.ToggleRun);
            Assert.True(H.Until(() => H.Procs(App.BinDir).Length == 1));
            Ui.Do(app.ExitThread);
            // ExitThread stops the engine, and the motor with it.
            Assert.True(ui.Ended());
            Assert.Empty(H.Procs(App.BinDir));
        }

        [Fact]
        public void SecondStartShowsPanelAndQuitEndsFirst()
        {
            using var srv = new Server();
            var ui = Tray(srv);
            // A second start with --dev makes the running instance show its panel.
            H.Mono(App.DataDir, H.Exe, "--dev").WaitForExit();
            Assert.True(H.Until(() => Ui.Do(() => Application.OpenForms.OfType<StatusPanel>().Any(p => p.Visible))));
            // A further process started with --quit ends the first instance.
            H.Mono(App.DataDir, H.Exe, "--quit").WaitForExit();
            Assert.True(ui.Ended());
            Assert.Empty(H.Procs(App.BinDir));
            // The single-instance lock is released on exit.
            Assert.False(Instance.IsRunning());
        }

        [Fact]
        public void AutostartExitsWhenTurnedOff()
        {
            App.DataDir = H.Temp();
            File.WriteAllText(App.ConfigPath, "otomatik_baslat = 0");
            // With otomatik_baslat = 0, an --autostart launch exits on its own within 5 s.
            Assert.True(new Ui("--autostart").Ended(5000));
            // The engine was never created, so no motor files were extracted.
            Assert.False(Directory.Exists(App.BinDir));
        }

        [Fact]
        public void SetupInstallsAndUninstallRemovesAll()
        {
            var dir = H.Temp();
            // Points task creation at a directory, so the task's command line can be read back as
            // a file.
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(dir, "tasks"));
            string inst = Path.Combine(dir, "DrariNex", "DrariNex.exe"), task = Path.Combine(dir, "tasks", "DrariNex");
            var p = H.Mono(dir, H.Exe);
            // Escape cancels the install dialog, which must leave the directory empty.
            H.Press("kurulsun", "Escape");
            Assert.True(p.WaitForExit(10000));
            Assert.Empty(Directory.GetFileSystemEntries(dir));

            p = H.Mono(dir, H.Exe);
            // Return accepts the install.
            H.Press("kurulsun");
            Assert.True(p.WaitForExit(20000));
            Assert.Equal(0, p.ExitCode);
            // The installed copy is byte-for-byte the same as the running program.
            Assert.Equal(File.ReadAllBytes(H.Exe), File.ReadAllBytes(inst));
            // The task launches the installed copy with --autostart.
            Assert.Equal($"\"{inst}\" --autostart", File.ReadAllText(task).Trim());
            // The installed copy has started and runs its motor from its own bin folder.
            Assert.True(H.Until(() => H.Procs(dir + "/DrariNex/bin/VallariaMotor.exe").Length == 1));

            p = H.Mono(dir, inst, "--uninstall");
            // Two confirmation windows are answered, one per "kald" match.
            H.Press("kald");
            H.Press("kald");
            Assert.True(p.WaitForExit(20000));
            // Uninstalling removes the install folder and the task, and leaves no instance
            // running.
            Assert.False(Directory.Exists(Path.GetDirectoryName(inst)) || File.Exists(task) || Instance.IsRunning());
            Assert.Empty(H.Procs(dir));
        }

        [Fact]
        public void InstalledCopyIsComparedAndLaunchedThroughTheTask()
        {
            var dir = H.Temp();
            string cwd = Environment.CurrentDirectory;
            Environment.SetEnvironmentVariable("SCHTASKS_DIR", Path.Combine(dir, "tasks"));
            Environment.CurrentDirectory = dir;
            try
            {
                Directory.CreateDirectory(Installer.Dir);
                File.Copy(App.ExePath, Installer.InstalledExe);
                // A byte copy of the running executable counts as matching.
                Assert.True(Installer.InstalledMatchesSelf());
                using (var motor = typeof(App).Assembly.GetManifestResourceStream("payload/VallariaMotor.exe"))
                using (var f = File.Create(Installer.InstalledExe)) motor.CopyTo(f);
                Assert.False(Installer.InstalledMatchesSelf());

                Installer.LaunchInstalled();
                Assert.True(H.Until(() => H.Procs(Installer.InstalledExe).Length == 1));
                // Without a task, the installed copy is started directly, without --autostart.
                Assert.DoesNotContain("--autostart", H.Procs(Installer.InstalledExe).Single());
                H.Kill(dir);
                Installer.CreateTask();
                Assert.True(Installer.TaskExists());
                Installer.LaunchInstalled();
                // Once the task exists, LaunchInstalled goes through it, so the copy runs with the
                // task's --autostart argument.
                Assert.True(H.Until(() => H.Procs(Installer.InstalledExe + " --autostart").Length == 1));
            }
            finally
            {
                // Kills anything started from dir and restores the working directory, even when an
                // assertion fails.
                H.Kill(dir);
                Environment.CurrentDirectory = cwd;
            }
        }
    }
}
