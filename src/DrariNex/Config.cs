/*
 * Holds the app's settings as public fields, reads them from a hand-editable key = value text file
 * and writes them back in the same layout. Load builds an instance and runs Reload once. Reload
 * lays file values over the current fields, then resets an unknown mode to the first preset and an
 * unknown DNS id to "auto". Save rebuilds the whole file from the fields and lists the valid mode
 * and DNS ids in comment lines. Errors from reading or writing are logged, not thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DrariNex;

//  Kullanıcı elle düzenler; uygulama okur.

internal sealed class Config
{
    /// <summary>
    /// The only file that Reload reads and Save writes.
    /// </summary>
    public readonly string FilePath;

    public string Mode = "turkiye";                // mod id
    public string Dns = "auto";                    // "auto" veya dns id
    public string LastDns = "";                    // son kullanılan dns id
    public string CustomArgs = "";                 // varsa mod yerine bunlar kullanılır
    public string ExtraArgs = "";                  // seçili modun sonuna eklenir
    public string CheckUrl = "https://discord.com/api/v9/gateway"; // birden çok adresi , ; ile ayır
    /// <summary>
    /// Reload raises any file value below 30 to 30, so "test_araligi_sn = 10" becomes 30.
    /// </summary>
    public int CheckInterval = 180;                // sn
    public bool AutoRepair = true;
    public bool AutoMode = true;
    public bool Notify = true;
    public bool AutoStart = true;

    /// <summary>
    /// Private, so instances exist only through Load, which always runs Reload.
    /// </summary>
    private Config(string path) { FilePath = path; }

    /// <summary>
    /// Comma, semicolon and space all separate addresses and empty pieces are dropped, so "a, b;c"
    /// gives three entries. A value made only of separators gives an empty array.
    /// </summary>
    public string[] CheckUrls => CheckUrl.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// A value of only whitespace counts as no custom arguments.
    /// </summary>
    public bool HasCustomArgs => !string.IsNullOrWhiteSpace(CustomArgs);

    public static Config Load(string path)
    {
        var c = new Config(path);
        c.Reload();
        return c;
    }

    /// <summary>
    /// Keys missing from the file keep their current values, not the defaults, so deleting a line
    /// and reloading does not reset that setting.
    /// </summary>
    public void Reload()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                foreach (var raw in File.ReadAllLines(FilePath, Encoding.UTF8))
                {
                    // Trimming first lets indented comment lines and keys be recognised.
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
                    int eq = line.IndexOf('=');
                    // Skips lines with no '=' and lines whose '=' is the first character, which
                    // would give an empty key. Only the first '=' splits the line, so a value may
                    // contain '='.
                    if (eq < 1) continue;
                    // Keys match case-insensitively, but values keep their case.
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "mod":                Mode = value; break;
                        case "dns":                Dns = value; break;
                        case "son_dns":            LastDns = value; break;
                        case "ozel_parametre":     CustomArgs = value; break;
                        case "ek_parametre":       ExtraArgs = value; break;
                        // An empty value leaves the previous address in place instead of clearing
                        // it.
                        case "test_adresi":        if (value.Length > 0) CheckUrl = value; break;
                        // A non-numeric value is ignored and the current interval stays.
                        case "test_araligi_sn":    if (int.TryParse(value, out int n)) CheckInterval = Math.Max(30, n); break;
                        // Unrecognised words fall back to true through Bool's default.
                        case "otomatik_onarim":    AutoRepair = Bool(value, true); break;
                        case "akilli_mod":         AutoMode = Bool(value, true); break;
                        case "bildirim":           Notify = Bool(value, true); break;
                        case "otomatik_baslat":    AutoStart = Bool(value, true); break;
                    }
                }
            }
        }
        catch (Exception ex) { Log.Write("Ayarlar okunamadı: " + ex.Message); }

        // Runs even when the file is missing or unreadable, so after Reload Mode always names a
        // preset and Dns is a preset id or "auto". Ids compare case-sensitively, so "Turkiye" also
        // falls back to Modes[0], "turkiye". LastDns is not checked.
        if (Presets.FindMode(Mode) == null) Mode = Presets.Modes[0].Id;
        if (Dns != "auto" && Presets.FindDns(Dns) == null) Dns = "auto";
    }

    /// <summary>
    /// Matches case-insensitively against fixed words and "1"/"0". Any other input, including an
    /// empty string, returns def.
    /// </summary>
    private static bool Bool(string v, bool def)
    {
        switch (v.ToLowerInvariant())
        {
            case "evet": case "true": case "acik": case "1": return true;
            case "hayir": case "false": case "kapali": case "0": return false;
            default: return def;
        }
    }

    /// <summary>
    /// Booleans are written as 1/0, which Bool reads back. Reload trims values, so leading and
    /// trailing spaces in a value are lost on a round trip.
    /// </summary>
    public void Save()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# DrariNex ayarları");
        sb.AppendLine("# Elle değiştirdikten sonra panelden \"Yeniden başlat\"a bas.");
        sb.AppendLine();
        sb.AppendLine("# mod: " + string.Join(", ", Presets.Modes.Select(m => m.Id)));
        sb.AppendLine("mod = " + Mode);
        sb.AppendLine("# dns: auto, " + string.Join(", ", Presets.Dnses.Select(d => d.Id)));
        sb.AppendLine("dns = " + Dns);
        sb.AppendLine("son_dns = " + LastDns);
        sb.AppendLine();
        sb.AppendLine("# ozel_parametre doluysa mod yerine bu kullanılır (--dns-addr yoksa DNS otomatik eklenir)");
        sb.AppendLine("ozel_parametre = " + CustomArgs);
        sb.AppendLine("# ek_parametre seçili modun sonuna eklenir");
        sb.AppendLine("ek_parametre = " + ExtraArgs);
        sb.AppendLine();
        sb.AppendLine("# erişimi test edilen adres(ler), virgülle ayır");
        sb.AppendLine("test_adresi = " + CheckUrl);
        sb.AppendLine($"test_araligi_sn = {CheckInterval}");
        sb.AppendLine();
        sb.AppendLine($"otomatik_onarim = {(AutoRepair ? 1 : 0)}");
        sb.AppendLine($"akilli_mod = {(AutoMode ? 1 : 0)}");
        sb.AppendLine($"bildirim = {(Notify ? 1 : 0)}");
        sb.AppendLine($"otomatik_baslat = {(AutoStart ? 1 : 0)}");
        // UTF8Encoding(false) writes no byte order mark; Reload reads the file back as UTF-8.
        try { File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false)); }
        catch (Exception ex) { Log.Write("Ayarlar kaydedilemedi: " + ex.Message); }
    }
}
