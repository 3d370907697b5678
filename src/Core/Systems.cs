using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Drawing;
using System.Runtime.InteropServices;

namespace DrariNex {
    static class Probe {
        static Probe() {
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            ServicePointManager.DnsRefreshTimeout = 0;
            ServicePointManager.Expect100Continue = false;
        }

        // Takılan bir endpoint UI'ı ASLA dondurmaz: sabit süreli iş, aşımda beklenmez.
        public static int Http(string url, int timeoutMs) {
            var t = Task.Run(() => HttpCore(url, timeoutMs));
            if (!t.Wait(timeoutMs + 3000)) return -1;
            return t.Result;
        }

        static int HttpCore(string url, int timeoutMs) {
            var sw = Stopwatch.StartNew();
            try {
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET"; req.Timeout = timeoutMs; req.ReadWriteTimeout = timeoutMs;
                req.AllowAutoRedirect = false; req.KeepAlive = false;
                req.Proxy = null; req.UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) DrariNex/" + App.Version;
                req.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                using (var r = req.GetResponse()) {}
                return (int)sw.ElapsedMilliseconds;
            } catch (WebException ex) when (ex.Response != null) {
                ex.Response.Dispose();
                return (int)sw.ElapsedMilliseconds;
            } catch { return -1; }
        }

        // Tüm uçları sırayla test edip en kötü süreyi döndürür.
        // Herhangi biri ulaşılamazsa -1.
        public static int HttpAll(IEnumerable<string> urls, int timeoutMs) {
            int worst = -1;
            foreach (var u in urls) {
                int d = Http(u, timeoutMs);
                if (d < 0) return -1;
                worst = Math.Max(worst, d);
            }
            return worst;
        }

        // Discord'dan bağımsız internet kontrolü; iki uçtan biri yanıt verirse internet var sayılır.
        public static bool Internet() {
            return Http("https://1.1.1.1/cdn-cgi/trace", 6000) >= 0
                || Http("https://www.google.com/generate_204", 6000) >= 0;
        }

        public static int Dns(string ip, int port, string host, int timeoutMs) {
            var sw = Stopwatch.StartNew();
            try {
                using (var udp = new UdpClient(AddressFamily.InterNetwork)) {
                    udp.Client.ReceiveTimeout = timeoutMs;
                    ushort id = (ushort)new Random().Next(1, 65535);
                    byte[] q = BuildQuery(host, id);
                    udp.Send(q, q.Length, new IPEndPoint(IPAddress.Parse(ip), port));
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    byte[] r = udp.Receive(ref ep);
                    if (r.Length < 12 || ((r[0] << 8) | r[1]) != id) return -1;
                    int rcode = r[3] & 0x0F, an = (r[6] << 8) | r[7];
                    return (rcode == 0 && an > 0) ? (int)sw.ElapsedMilliseconds : -1;
                }
            } catch { return -1; }
        }

        static byte[] BuildQuery(string host, ushort id) {
            var q = new List<byte> { (byte)(id >> 8), (byte)id, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (var lab in host.Split('.')) {
                var b = Encoding.ASCII.GetBytes(lab);
                q.Add((byte)b.Length); q.AddRange(b);
            }
            q.AddRange(new byte[] { 0, 0, 0x01, 0x00, 0x01 });
            return q.ToArray();
        }

        public static void FlushDns() { try { Native.DnsFlushResolverCache(); } catch {} }
    }

    // Windows API'leri. Çağıranın korumadığı yerde hata sessiz kalır (Mono'da user32/dwmapi yoktur).
    static class Native {
        public static readonly bool Win11 = Environment.OSVersion.Platform == PlatformID.Win32NT
            && int.TryParse(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", "") as string, out int build)
            && build >= 22000;

        [DllImport("user32.dll", EntryPoint = "ReleaseCapture")] static extern bool ReleaseCaptureApi();
        [DllImport("user32.dll", EntryPoint = "SendMessageW")] static extern IntPtr SendMessageApi(IntPtr h, int msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")] static extern bool SetForegroundWindowApi(IntPtr h);
        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int value, int size);
        [DllImport("dnsapi.dll")] public static extern bool DnsFlushResolverCache();

        public static void ReleaseCapture() { try { ReleaseCaptureApi(); } catch {} }
        public static void SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l) { try { SendMessageApi(h, msg, w, l); } catch {} }
        public static void SetForegroundWindow(IntPtr h) { try { SetForegroundWindowApi(h); } catch {} }

        // 34 = DWMWA_BORDER_COLOR, 33 = DWMWA_WINDOW_CORNER_PREFERENCE (2 = yuvarlak); yalnızca Windows 11.
        public static void StyleWindow(IntPtr h, Color border, int corner) {
            if (!Win11) return;
            try {
                int c = border.R | border.G << 8 | border.B << 16;
                DwmSetWindowAttribute(h, 34, ref c, 4);
                DwmSetWindowAttribute(h, 33, ref corner, 4);
            } catch {}
        }
    }

    // gunluk.txt: zaman damgalı satırlar. Init'ten önce (self-test) hiçbir yere yazmaz.
    static class Log {
        static string path;
        static readonly object gate = new object();
        public static void Init(string file) { path = file; }
        public static void Write(string line) {
            if (path == null) return;
            lock (gate) try { File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine, Encoding.UTF8); } catch {}
        }
    }
}
