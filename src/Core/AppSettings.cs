/*
 * Holds the user's settings as one object serialized to config.json under the local application
 * data folder. Load reads that file or starts from defaults, then fills blank central-server and
 * speed-server fields from a machine-wide registry key, so per-user values win over machine
 * policy. ApplyStartup mirrors StartWithWindows into the current user's Run key.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace ValroRio.Core;

public sealed class AppSettings
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Set only by Load when no file existed or reading failed; JsonIgnore keeps it out of
    /// config.json so it never survives a save.
    /// </summary>
    [JsonIgnore]
    public bool IsNew { get; private set; }

    public string AdapterId { get; set; } = "";

    public double MonthlyQuotaGb { get; set; } = 215;

    public int AlertPercent { get; set; } = 80;

    public int CycleStartDay { get; set; } = 1;

    public bool MinimizeToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }

    // Route sekmesi (denetim kaydı + tepsi uyarısı).
    public bool RouteAlerts { get; set; } = true;          // Route çöküşü tepsi uyarısı
    public int RouteIntervalSec { get; set; } = 15;
    public List<string> RouteTargets { get; set; } = new() { "1.1.1.1" };   // izlenecek hedefler
    public string LastMtrTarget { get; set; } = "";        // son MTR hedefi

    public bool ShowMini { get; set; } = true;
    public double? MiniLeft { get; set; }   // son konum
    public double? MiniTop { get; set; }
    public List<string> QuotaAlertsSent { get; set; } = new();

    public bool StabilityEnabled { get; set; }
    public bool PrivateAsLan { get; set; }       // Private (RFC1918/ULA) hedefleri LAN sayılsın mı
    public double PlanDownMbps { get; set; }     // Paket indirme (Mbps)
    public double PlanUpMbps { get; set; }       // Paket yükleme (Mbps)
    public string SpeedServer { get; set; } = SpeedTest.DefaultServer;   // LibreSpeed sunucu adresi

    // ---- Merkez ----
    public string CentralUrl { get; set; } = "";
    public string CentralToken { get; set; } = "";
    public string CustomerCode { get; set; } = "";

    /// <summary>
    /// A fresh GUID is made on every construction, but deserialization overwrites it when
    /// config.json holds one, so the id stays fixed once saved.
    /// </summary>
    public string DeviceId { get; set; } = Guid.NewGuid().ToString("N");
    public string DeviceName { get; set; } = "";
    public bool CentralSendApps { get; set; }
    public DateTime CentralLastEvent { get; set; }

    public DateTime CentralLastSpeed { get; set; }

    [JsonIgnore] public bool CentralConfigured =>
        !string.IsNullOrWhiteSpace(CentralUrl) && !string.IsNullOrWhiteSpace(CentralToken);

    // Makine politikası: boş alanlar HKLM'deki değerlerle doldurulur.
    private const string PolicyKey = @"Software\ALLATRO Solutions\ALLATRO Tester";
    private void ApplyMachineDefaults()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(PolicyKey);
            if (k == null) return;
            // Yields the registry value only when it is a non-empty string; missing values and
            // other types give null.
            static string? Get(string n, RegistryKey key) => key.GetValue(n) as string is { Length: > 0 } s ? s : null;
            if (string.IsNullOrWhiteSpace(CentralUrl)) CentralUrl = Get("CentralUrl", k)!;
            if (string.IsNullOrWhiteSpace(CentralToken)) CentralToken = Get("CentralToken", k)!;
            if (string.IsNullOrWhiteSpace(CustomerCode)) CustomerCode = Get("CustomerCode", k)!;
            if (string.IsNullOrWhiteSpace(SpeedServer)) SpeedServer = Get("SpeedServer", k)!;
        }
        catch { /* registry okunamazsa — kullanıcı config'i geçerli */ }
    }

    public static string DataDir
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                   "ValroRio");
            // Created on every access so callers writing into the folder never meet a missing
            // directory; the call does nothing when it already exists.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static string FilePath => Path.Combine(DataDir, "config.json");

    public static AppSettings Load()
    {
        AppSettings s;
        try
        {
            if (!File.Exists(FilePath))
            {
                s = new AppSettings { IsNew = true };
            }
            else
            {
                // A JSON literal null falls back to defaults with IsNew left false; a missing file
                // or any read or parse error marks the settings as new instead.
                s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            }
        }
        catch { s = new AppSettings { IsNew = true }; }
        // Runs after every load path, failures included, so machine defaults also reach brand-new
        // settings.
        s.ApplyMachineDefaults();
        return s;
    }

    public void Save()
    {
        try { File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json)); }
        catch { }
    }

    public static bool InstalledAutostart()
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(RunKey);
            // Only the presence of the value in the machine Run key counts; a missing key or
            // access error counts as not installed.
            return k?.GetValue("ValroRio") != null;
        }
        catch { return false; }
    }

    // ---- Windows'ta açılışta başlat: HKCU\...\Run (makine girişi varsa kullanıcı girişi silinir) ----
    public void ApplyStartup()
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (k == null) return;
            // The user entry is written only when no machine-wide entry exists and is otherwise
            // removed, so the app is not registered twice; DeleteValue with false does not throw
            // when the value is absent.
            if (StartWithWindows && !InstalledAutostart())
                k.SetValue("ValroRio", "\"" + Environment.ProcessPath + "\" --tray");
            else
                k.DeleteValue("ValroRio", false);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
}
