/*
 * Holds three settings in static properties and moves them to and from a single JSON file under
 * the local application data folder. Load fills the properties from the file, and Save writes
 * their current values back. Both methods swallow every exception. A missing, unreadable or
 * malformed file leaves the current values unchanged, and a failed write goes unnoticed.
 */
using System.IO;
using System.Text.Json;

namespace ObtaRix.AppWindow.Services;

/// <summary>
/// Persists simple application settings (theme choice, snapshot mode, diagnostics opt-in) to
/// %LOCALAPPDATA%\ObtaRix\settings.json.
/// </summary>
static class AppSettings
{
    static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObtaRix",
        "settings.json");

    /// <summary>
    /// Used only for JSON. Its property names become the JSON keys, so a key absent from the file
    /// leaves that value at 0 or null when loaded.
    /// </summary>
    sealed class SettingsData
    {
        public int ThemeIndex { get; set; }
        public int SnapshotModeIndex { get; set; }
        public bool? DiagnosticsOptIn { get; set; }
    }

    public static int ThemeIndex { get; set; }
    public static int SnapshotModeIndex { get; set; }
    public static bool? DiagnosticsOptIn { get; set; }

    public static void Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                var data = JsonSerializer.Deserialize<SettingsData>(json);
                if (data != null)
                {
                    ThemeIndex = data.ThemeIndex;
                    SnapshotModeIndex = data.SnapshotModeIndex;
                    DiagnosticsOptIn = data.DiagnosticsOptIn;
                }
            }
        }
        catch { }
    }

    public static void Save()
    {
        try
        {
            // Creates the ObtaRix folder on the first save; CreateDirectory does nothing if the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var data = new SettingsData
            {
                ThemeIndex = ThemeIndex,
                SnapshotModeIndex = SnapshotModeIndex,
                DiagnosticsOptIn = DiagnosticsOptIn
            };
            var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
        }
        catch { }
    }
}
