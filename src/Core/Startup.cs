using System;
using System.IO;
using System.IO.Pipes;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;

namespace DrariNex {
    sealed class Options {
        public bool AutoStart, Welcome, Portable, Uninstall, Quit, Dev;
        public string SelfTestDir, MakeIcon;
        public static Options Parse(string[] argv) {
            var o = new Options();
            for (int i = 0; i < argv.Length; i++) {
                switch (argv[i].ToLowerInvariant()) {
                    case "--autostart": o.AutoStart = true; break;
                    case "--welcome": o.Welcome = true; break;
                    case "--portable": o.Portable = true; break;
                    case "--uninstall": o.Uninstall = true; break;
                    case "--quit": o.Quit = true; break;
                    case "--dev": o.Dev = o.Portable = true; break;
                    case "--selftest": o.SelfTestDir = i + 1 < argv.Length ? argv[++i] : "selftest"; break;
                    case "--make-icon": o.MakeIcon = i + 1 < argv.Length ? argv[++i] : "app.ico"; break;
                }
            }
            return o;
        }
    }

    static class App {
        public const string Name = "DrariNex";
        public const string Version = "2.0.0";
        public static bool Dev;
        public static string DataDir = Path.GetDirectoryName(Application.ExecutablePath);
        public static string ExePath { get { return Application.ExecutablePath; } }
        public static string BinDir { get { return Path.Combine(DataDir, "bin"); } }
        public static string LogPath { get { return Path.Combine(DataDir, "gunluk.txt"); } }
        public static string ConfigPath { get { return Path.Combine(DataDir, "ayarlar.ini"); } }
        public static bool IsAdmin {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }
    }

    static class Program {
        [STAThread]
        static int Main(string[] argv) {
            var opt = Options.Parse(argv);

            if (opt.MakeIcon != null) { Theme.WriteAppIcon(opt.MakeIcon); return 0; }
            if (opt.SelfTestDir != null) return SelfTest.Run(opt.SelfTestDir);
            if (opt.Quit) { Instance.SignalQuit(); return 0; }

            App.Dev = opt.Dev;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

            if (opt.Uninstall) {
                if (!App.IsAdmin) return Elevate(argv);
                return Installer.RunUninstall();
            }

            bool inst = Installer.IsInstalledCopy;
            if (!inst && !opt.Portable) {
                if (Installer.InstalledMatchesSelf()) return Installer.LaunchInstalled();
                if (!App.IsAdmin) return Elevate(argv);
                return Installer.RunSetup();
            }

            if (Instance.IsRunning()) { Instance.SignalShow(); return 0; }

            if (!App.IsAdmin && !opt.Dev) {
                if (inst && Installer.TaskExists()) return Installer.LaunchInstalled(); // asla UAC sorma
                return Elevate(argv);
            }

            using (var single = Instance.TryAcquire()) {
                if (single == null) { Instance.SignalShow(); return 0; }
                Log.Init(App.LogPath);

                Application.ThreadException += (s, e) => Log.Write("Hata: " + e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Write("Kritik hata: " + e.ExceptionObject);

                Application.Run(new TrayApp(opt, single));
            }
            return 0;
        }

        static int Elevate(string[] argv) {
            try {
                var psi = new ProcessStartInfo(App.ExePath, string.Join(" ", argv.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a)));
                psi.UseShellExecute = true; psi.Verb = "runas"; psi.WorkingDirectory = Path.GetDirectoryName(App.ExePath);
                Process.Start(psi);
            } catch (System.ComponentModel.Win32Exception) { /* UAC reddedildi */ }
            return 0;
        }
    }

    // Tek kopya: Windows için adlı Mutex, ayrıca sahibinin dinlediği "DrariNex" adlı boru ("show" / "quit").
    sealed class Instance : IDisposable {
        const string PipeName = App.Name;
        readonly Mutex mutex;
        volatile bool closed;
        public event Action<string> Received;

        Instance(Mutex m) {
            mutex = m;
            new Thread(Listen) { IsBackground = true, Name = "Instance" }.Start();
        }

        public static Instance TryAcquire() {
            var m = new Mutex(true, App.Name, out bool created);
            if (created) return new Instance(m);
            m.Dispose();
            return null;
        }
        public static bool IsRunning() { return Send(""); }
        public static void SignalShow() { Send("show"); }
        public static void SignalQuit() { Send("quit"); }

        // Sahibi boruyu her bağlantıdan sonra yeniden açar; arada gelen bağlantı yanıtsız kalabilir.
        // Bu yüzden sahibin onayı (1) beklenir, gelmezse süre dolana dek yeniden denenir.
        static bool Send(string msg) {
            for (var sw = Stopwatch.StartNew(); sw.ElapsedMilliseconds < 600; Thread.Sleep(50)) {
                try {
                    using (var c = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut)) {
                        c.Connect(100);
                        var b = System.Text.Encoding.UTF8.GetBytes(msg + "\n");
                        c.Write(b, 0, b.Length);
                        if (c.ReadByte() == 1) return true;
                    }
                } catch {}
            }
            return false;
        }

        void Listen() {
            while (!closed) {
                try {
                    using (var server = new NamedPipeServerStream(PipeName, PipeDirection.InOut)) {
                        server.WaitForConnection();
                        string msg = new StreamReader(server).ReadLine();
                        server.WriteByte(1);
                        if (!string.IsNullOrEmpty(msg) && !closed) Received?.Invoke(msg);
                    }
                } catch { if (!closed) Thread.Sleep(200); }
            }
        }

        // Bekleyen boruyu başka iş parçacığından kapatmak Mono'da takılır: dinleyici bir bağlantıyla uyandırılır.
        public void Dispose() {
            closed = true;
            Send("");
            mutex.ReleaseMutex(); mutex.Dispose();
        }
    }
}
