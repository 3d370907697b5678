/*
 * Defines mode and DNS preset records and the fixed tables that hold them. Config checks stored
 * ids against these tables and lists their ids when it saves. Lookups compare ids exactly and
 * case-sensitively and return null when nothing matches.
 */
using System.Linq;

namespace DrariNex;

//  Mod ve DNS tanımları. Tek kaynak burası — ayar dosyası, onarım döngüsü ve arayüz
//  aynı tabloyu kullanır; biri değiştirilince geri kalanı otomatik bilir.

internal sealed class Mode
{
    /// <summary>
    /// Id is the value stored under "mod" in the settings file; Args is the argument string kept
    /// for that mode.
    /// </summary>
    public readonly string Id, Name, Desc, Args;
    public Mode(string id, string name, string desc, string args)
    {
        Id = id; Name = name; Desc = desc; Args = args;
    }
}

internal sealed class DnsServer
{
    /// <summary>
    /// Each entry holds an IPv4 and an IPv6 address plus a port.
    /// </summary>
    public readonly string Id, Name, V4, V6;
    public readonly int Port;
    public DnsServer(string id, string name, string v4, string v6, int port)
    {
        Id = id; Name = name; V4 = v4; V6 = v6; Port = port;
    }
}

internal static class Presets
{
    /// <summary>
    /// Order matters: Config.Reload falls back to the first entry when the stored mode is unknown.
    /// </summary>
    public static readonly Mode[] Modes =
    {
        new Mode("turkiye",  "Türkiye · Discord", "parçalama + SNI", "-f 2 -e 2 --set-ttl 5 --reverse-frag --frag-by-sni"),
        new Mode("turkiye2", "Türkiye · Alternatif", "sahte paket, TTL 5", "-5 --set-ttl 5"),
        new Mode("modern",   "Modern (-9)",       "sahte paket + QUIC engeli", "-9"),
        new Mode("uyumlu",   "Uyumlu (-5)",       "hafif, çoğu ağda çalışır", "-5")
    };

    /// <summary>
    /// "auto" is accepted by Config as a DNS value but has no entry here, so FindDns("auto")
    /// returns null.
    /// </summary>
    public static readonly DnsServer[] Dnses =
    {
        new DnsServer("yandex",   "Yandex",    "77.88.8.8",            "2a02:6b8::feed:0ff",       1253),
        new DnsServer("yandex2",  "Yandex 2",  "77.88.8.1",            "2a02:6b8:0:1::feed:0ff",   1253),
        new DnsServer("adguard",  "AdGuard",   "94.140.14.14",         "2a10:50c0::ad1:ff",        5353),
        new DnsServer("opendns",  "OpenDNS",   "208.67.222.222",       "2620:119:35::35",          5353)
    };

    /// <summary>
    /// FirstOrDefault returns the earliest match, so a later entry with a duplicate id could never
    /// be found.
    /// </summary>
    public static Mode FindMode(string id) => Modes.FirstOrDefault(m => m.Id == id);
    public static DnsServer FindDns(string id) => Dnses.FirstOrDefault(d => d.Id == id);
}
