/*
 * Shared test helpers: temporary directories and config files, polling, a small local HTTP server
 * whose replies a test can script, and one WinForms thread on which TrayApp is built. Process
 * checks read the Linux /proc tree, and other processes are driven through mono, pkill and
 * xdotool, so the tests expect a Linux desktop. Parallel test runs are turned off because tests
 * share App.DataDir, environment variables, the current directory and the process table.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DrariNex.Tests
{
    static class H
    {
        /// <summary>
        /// Path of the assembly that defines App, which the tests run through mono as the program
        /// under test.
        /// </summary>
        public static string Exe => typeof(App).Assembly.Location;

        public static string Temp()
        {
            // Eight hex characters of a new Guid keep the directories of repeated runs apart.
            var d = Path.Combine(Path.GetTempPath(), "drarinex-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Config Cfg(string dir, string ini)
        {
            File.WriteAllText(Path.Combine(dir, "ayarlar.ini"), ini);
            // Writes the ini under the name ayarlar.ini, then loads it back through Config.Load.
            return Config.Load(Path.Combine(dir, "ayarlar.ini"));
        }

        public static bool Until(Func<bool> ok, int ms = 30000)
        {
            var sw = Stopwatch.StartNew();
            // Polls every 100 ms, and returns false once ms milliseconds pass without ok holding
            // (30 s by default).
            while (!ok()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(100); }
            return true;
        }

        // Komut satırında 'part' geçen süreçlerin komut satırları.
        public static string[] Procs(string part) => Directory.GetDirectories("/proc")
            .Select(d => { try { return File.ReadAllText(d + "/cmdline").Replace('\0', ' '); } catch { return ""; } })
            .Where(c => c.Contains(part)).ToArray();

        /// <summary>
        /// pkill -f matches part anywhere in the full command line, and the call waits for pkill to
        /// finish.
        /// </summary>
        public static void Kill(string part) => Process.Start("pkill", "-f " + part).WaitForExit();

        public static Process Mono(string cwd, string exe, string args = "") =>
            Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {args}") { WorkingDirectory = cwd, UseShellExecute = false });

        // Başlığı 'title' ile eşleşen pencereye, pencere kapanana dek tuş gönderir (xdotool).
        public static void Press(string title, string key = "Return")
        {
            string id = null;
            // Waits for a window whose name matches, and keeps its id from the first line of
            // xdotool's output.
            Xunit.Assert.True(Until(() => (id = Xdo("search --name " + title)) != ""), "pencere yok: " + title);
            // Sends the key again every 300 ms until the search stops returning that id, so a
            // dialog that misses an early key press still closes.
            Xunit.Assert.True(Until(() => { Xdo($"key --window {id} {key}"); Thread.Sleep(300); return Xdo("search --name " + title) != id; }));
        }

        static string Xdo(string args)
        {
            var p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            string o = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            // Only the first match is kept; no match gives "".
            return o.Split('\n')[0];
        }
    }

    // HTTP yanıtlayıcı: Answer(n) doğruysa n. isteğe Status ile yanıt verir, değilse bağlantıyı yanıtsız kapatır.
    sealed class Server : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which Url then reports.
        /// </summary>
        readonly TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        public Func<int, bool> Answer = n => true;
        public string Status = "200 OK";
        /// <summary>
        /// Counts accepted connections starting from 1; this is the number Answer receives.
        /// </summary>
        int requests;
        public string Url => "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";

        public Server()
        {
            l.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        using (var c = l.AcceptTcpClient())
                        {
                            var s = c.GetStream();
                            // Reads once, up to 4096 bytes, and ignores the request contents.
                            s.Read(new byte[4096], 0, 4096);
                            var r = Encoding.ASCII.GetBytes("HTTP/1.1 " + Status + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            // When Answer returns false, the connection closes without any reply,
                            // which the probes count as a failure.
                            if (Answer(++requests)) s.Write(r, 0, r.Length);
                        }
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() => l.Stop();
    }

    // Tüm pencereler tek bir WinForms iş parçacığında açılır (Mono birden çoğunda güvenilmez). TrayApp Program'daki
    // gibi kurulur; Application.Run(app) yerine uygulamanın ThreadExit olayı bitişi bildirir.
    sealed class Ui
    {
        /// <summary>
        /// Built once, on first use of Ui; every Ui instance shares this thread.
        /// </summary>
        static readonly SynchronizationContext ctx = Loop();
        public TrayApp App;
        readonly ManualResetEventSlim ended = new ManualResetEventSlim();

        /// <summary>
        /// Runs on the UI thread, so TrayApp and its Engine capture the WinForms context as
        /// SynchronizationContext.Current.
        /// </summary>
        public Ui(params string[] args) => Do(() =>
        {
            var single = Instance.TryAcquire();
            App = new TrayApp(Options.Parse(args), single);
            App.ThreadExit += (s, e) => { single.Dispose(); ended.Set(); };
        });

        static SynchronizationContext Loop()
        {
            SynchronizationContext c = null;
            var ready = new ManualResetEventSlim();
            var t = new Thread(() =>
            {
                // The context is installed before Application.Run, so Send calls can be queued to
                // this loop.
                SynchronizationContext.SetSynchronizationContext(c = new WindowsFormsSynchronizationContext());
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            // WinForms needs a single-threaded apartment.
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            // Returns only after c has been set.
            ready.Wait();
            return c;
        }

        public static T Do<T>(Func<T> f)
        {
            T r = default;
            // Send blocks until f has run on the UI thread, so r holds its result on return.
            ctx.Send(_ => r = f(), null);
            return r;
        }

        public static void Do(Action a) => ctx.Send(_ => a(), null);

        /// <summary>
        /// True if the app's ThreadExit event fired within ms milliseconds.
        /// </summary>
        public bool Ended(int ms = 15000) => ended.Wait(ms);
    }
}
