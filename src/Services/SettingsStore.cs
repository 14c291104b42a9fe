/*
 * AppSettings holds the behaviour preferences, each with a default, and SettingsStore keeps one
 * shared instance in Current that it reads from and writes to a JSON file under local application
 * data. Code that reads Current before LoadAsync finishes sees the defaults. Load and save both
 * swallow their errors, so neither ever throws to the caller.
 */
using System.Text.Json;

namespace LanmeZa.Services;

/// <summary>Préférences de comportement (thème, notifications, documents), persistées localement.</summary>
public sealed class AppSettings
{
    public string Theme { get; set; } = "Système";
    public string Accent { get; set; } = "Vélia";

    public bool NotifEcheances { get; set; } = true;
    public bool NotifTaches { get; set; } = true;
    public bool NotifMessages { get; set; } = true;
    public int RappelJours { get; set; } = 3;

    public string DossierVueMode { get; set; } = "grille";
    public string ProfilTelephone { get; set; } = "";

    public string CabinetNom { get; set; } = "";
    public string CabinetAdresse { get; set; } = "";
    public string CabinetSiret { get; set; } = "";
    public string CabinetTelephone { get; set; } = "";
    public string CabinetEmail { get; set; } = "";
    public string CabinetTva { get; set; } = "";
}

public static class SettingsStore
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LanmeZa", "settings.json");

    public static AppSettings Current { get; private set; } = new();

    public static readonly string[] Themes = { "Système", "Clair", "Sombre" };
    public static readonly string[] Accents = { "Vélia", "Bleu", "Violet", "Orange", "Rouge", "Vert", "Rose" };

    public static async Task LoadAsync()
    {
        try
        {
            // A missing file leaves Current untouched; a file holding JSON null yields fresh
            // defaults; an unreadable or malformed file also falls back to defaults.
            if (File.Exists(FilePath))
                Current = JsonSerializer.Deserialize<AppSettings>(await File.ReadAllTextAsync(FilePath)) ?? new AppSettings();
        }
        catch { Current = new AppSettings(); }
    }

    /// <summary>
    /// Only memory changes here; the file keeps the old values until SaveAsync runs.
    /// </summary>
    public static void Reset() => Current = new AppSettings();

    public static async Task SaveAsync()
    {
        try
        {
            // Needed on the first save, when the LanmeZa folder does not exist yet; it does
            // nothing if the folder is already there.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var json = JsonSerializer.Serialize(Current);
            // Any write failure is ignored, so the in-memory values stay current while the file
            // can lag behind them.
            await File.WriteAllTextAsync(FilePath, json);
        }
        catch { }
    }

    /// <summary>
    /// Any name outside Accents, including an empty one, gets the same color as "Vélia".
    /// </summary>
    public static string AccentHex(string nom) => nom switch
    {
        "Vélia" => "#1AA3A6",
        "Bleu" => "#4A90D9",
        "Violet" => "#AF52DE",
        "Orange" => "#FF9500",
        "Rouge" => "#FF3B30",
        "Vert" => "#34C759",
        "Rose" => "#FF2D8A",
        _ => "#1AA3A6"
    };
}
