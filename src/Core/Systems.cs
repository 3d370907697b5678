using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Principal;
using System.Text;

namespace DrariNex {
    static class Probe {
        static Probe() {
            try { ServicePointManager.SecurityProtocol = (SecurityProtocolType)(3072 | 12288); }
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
}
