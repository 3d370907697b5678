/*
 * Unit-level tests: the self-test report and preview images, the icon file written by --make-icon,
 * argument building, config parsing and its fallbacks, and the HTTP and DNS probes run against
 * small local servers.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DrariNex.Tests
{
    public class Jobs
    {
        /// <summary>
        /// The DNS part of Args for the yandex preset, which the self-test report also shows for
        /// default settings.
        /// </summary>
        const string Yandex = "--dns-addr 77.88.8.8 --dns-port 1253 --dnsv6-addr 2a02:6b8::feed:0ff --dnsv6-port 1253";

        [Fact]
        public void SelfTestWritesReportAndPreviews()
        {
            // A 404 still counts as reachable, and SelfTest must return 0.
            using var srv = new Server { Status = "404 Not Found" };
            var dir = H.Temp();
            File.WriteAllText(Path.Combine(dir, "ayarlar.ini"), "test_adresi = " + srv.Url);
            // Runs on the UI thread because the self-test renders panel images.
            Assert.Equal(0, Ui.Do(() => SelfTest.Run(dir)));
            var rep = File.ReadAllText(Path.Combine(dir, "rapor.txt"));
            Assert.Matches(@"Gömülü: payload/VallariaMotor\.exe \(\d+ bayt\)", rep);
            Assert.Matches("HTTPS " + Regex.Escape(srv.Url) + @": \d+ ms", rep);
            // Exactly four timed DNS lines are expected.
            Assert.Equal(4, Regex.Matches(rep, "^DNS .* ms", RegexOptions.Multiline).Count);
            Assert.Contains("Mod turkiye  : VallariaMotor.exe -f 2 -e 2 --set-ttl 5 --reverse-frag --frag-by-sni " + Yandex, rep);
            // Each preview PNG must exist and be larger than 200 by 80 pixels.
            foreach (var n in new[] { "panel_aktif", "panel_onarim", "panel_engel", "panel_kapali", "kurulum", "simgeler" })
                using (var b = new Bitmap(Path.Combine(dir, n + ".png"))) Assert.True(b.Width > 200 && b.Height > 80, n);
        }

        [Fact]
        public void MakeIconWritesEverySize()
        {
            var path = Path.Combine(H.Temp(), "out", "app.ico");
            H.Mono(Path.GetTempPath(), H.Exe, "--make-icon " + path).WaitForExit();
            var b = File.ReadAllBytes(path);
            // In the ICO header, the image count is the 16-bit value at offset 4, and 16-byte
            // directory entries start at offset 6.
            int n = BitConverter.ToInt16(b, 4);
            var sizes = Enumerable.Range(0, n).Select(i =>
            {
                // A width byte of 0 means 256 pixels.
                int size = b[6 + 16 * i] == 0 ? 256 : b[6 + 16 * i];
                // Within an entry, offset 8 holds the image's byte length and offset 12 its
                // position in the file, hence 14 + 16i and 18 + 16i. Each image must decode to its
                // stated width.
                using (var bmp = new Bitmap(new MemoryStream(b, BitConverter.ToInt32(b, 18 + 16 * i), BitConverter.ToInt32(b, 14 + 16 * i))))
                    Assert.Equal(size, bmp.Width);
                return size;
            }).ToArray();
            Assert.Equal(new[] { 16, 24, 32, 48, 64, 128, 256 }, sizes);
        }

        [Fact]
        public void ArgsFollowDnsCustomAndExtraRules()
        {
            // son_dns = adguard with no dns set makes adguard the preset in use.
            var c = H.Cfg(H.Temp(), "son_dns = adguard");
            var e = new Engine(c, "");
            Assert.Equal("-f 2 -e 2 --set-ttl 5 --reverse-frag --frag-by-sni --dns-addr 94.140.14.14 --dns-port 5353 --dnsv6-addr 2a10:50c0::ad1:ff --dnsv6-port 5353", e.Args);
            // An explicit dns wins over son_dns, and ExtraArgs is appended after the DNS part.
            c.Dns = "yandex";
            c.ExtraArgs = "--wrong-chksum";
            Assert.Equal("-f 2 -e 2 --set-ttl 5 --reverse-frag --frag-by-sni " + Yandex + " --wrong-chksum", e.Args);
            // Custom arguments drop both the mode arguments and ExtraArgs; only the DNS part is
            // appended.
            c.CustomArgs = "-1 -q";
            Assert.Equal("-1 -q " + Yandex, e.Args);
            // Custom arguments that contain --dns-addr are used as they are.
            c.CustomArgs = "-1 --dns-addr 9.9.9.9 --dns-port 53";
            Assert.Equal(c.CustomArgs, e.Args);
        }

        [Fact]
        public void ReloadFloorsIntervalReadsWordsAndFallsBack()
        {
            // Unknown mode and dns values fall back to turkiye and auto, 10 s is raised to 30,
            // hayir and kapali read as off, and belki leaves bildirim on.
            var c = H.Cfg(H.Temp(), "mod = yok\ndns = yok\ntest_araligi_sn = 10\notomatik_onarim = hayir\nakilli_mod = kapali\nbildirim = belki\notomatik_baslat = 0");
            Assert.Equal(("turkiye", "auto", 30, false, false, true, false), (c.Mode, c.Dns, c.CheckInterval, c.AutoRepair, c.AutoMode, c.Notify, c.AutoStart));
            c = H.Cfg(H.Temp(), "mod = modern\ndns = adguard\ntest_araligi_sn = 45\notomatik_onarim = evet");
            Assert.Equal(("modern", "adguard", 45, true), (c.Mode, c.Dns, c.CheckInterval, c.AutoRepair));
        }

        [Fact]
        public void HttpCountsErrorStatusButNotRefusedPort()
        {
            // Any HTTP answer, even a 503, counts as reaching the address.
            using (var srv = new Server { Status = "503 Service Unavailable" }) Assert.True(Probe.Http(srv.Url, 3000) >= 0);
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            // The port was free a moment ago and nothing listens on it now, so the connection is
            // refused and Probe.Http returns -1.
            l.Stop();
            Assert.Equal(-1, Probe.Http("http://127.0.0.1:" + port + "/", 3000));
        }

        [Theory, InlineData("ok", true), InlineData("id", false), InlineData("rcode", false), InlineData("empty", false)]
        public void DnsNeedsOwnIdNoErrorAndAnAnswer(string reply, bool reached)
        {
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Task.Run(() =>
            {
                var ep = new IPEndPoint(IPAddress.Any, 0);
                var r = udp.Receive(ref ep);
                // The query is echoed back as a DNS reply: byte 2 sets the response bit, byte 3
                // carries the response code (3 in the rcode case, otherwise 0), and byte 7 is the
                // low byte of the answer count.
                r[2] = 0x81; r[3] = (byte)(reply == "rcode" ? 0x83 : 0x80); r[7] = (byte)(reply == "empty" ? 0 : 1);
                // Flipping the low byte of the ID makes the reply fail to match the query.
                if (reply == "id") r[1] ^= 0xFF;
                udp.Send(r, r.Length, ep);
            });
            // Only the ok reply may count as reached.
            Assert.Equal(reached, Probe.Dns("127.0.0.1", ((IPEndPoint)udp.Client.LocalEndPoint).Port, "discord.com", 2000) >= 0);
        }
    }
}
