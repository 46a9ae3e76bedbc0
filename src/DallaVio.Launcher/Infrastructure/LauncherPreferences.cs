/*
 * Persists launcher settings as indented JSON under the local application data folder and mirrors
 * the theme into a separate key=value properties file. Load reads the JSON, falling back to
 * defaults when the file is missing or unreadable, then lets the properties file override the
 * theme. Save normalizes the theme before writing both files.
 */
using System.IO;
using System.Text.Json;

namespace DallaVio.Launcher;

public sealed class LauncherPreferences
{
    public const string VanillaLightTheme = "VANILLA_LIGHT";
    public const string DarkTheme = "DARK";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public int RamMb { get; set; } = 4096;

    public string Username { get; set; } = "";

    public string UiTheme { get; set; } = VanillaLightTheme;

    public bool CloseAfterLaunch { get; set; }

    private static string SettingsDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DallaVio",
        "launcher");

    private static string SettingsPath => Path.Combine(SettingsDirectory, "wpf-settings.json");

    private static string SharedThemePath => Path.Combine(SettingsDirectory, "ui-theme.properties");

    public static LauncherPreferences Load()
    {
        var preferences = new LauncherPreferences();
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A JSON literal null deserializes to null, so defaults are used then too.
                preferences = JsonSerializer.Deserialize<LauncherPreferences>(File.ReadAllText(SettingsPath), JsonOptions)
                              ?? new LauncherPreferences();
            }
        }
        catch
        {
            preferences = new LauncherPreferences();
        }

        // The properties file wins; the JSON theme is only its fallback.
        preferences.UiTheme = LoadSharedUiTheme(preferences.UiTheme);
        return preferences;
    }

    public static void Save(LauncherPreferences preferences)
    {
        // Ensures the folder exists, since WriteAllText throws when it is missing.
        Directory.CreateDirectory(SettingsDirectory);
        preferences.UiTheme = NormalizeUiTheme(preferences.UiTheme);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(preferences, JsonOptions));
        File.WriteAllText(SharedThemePath, $"theme={preferences.UiTheme}{Environment.NewLine}");
    }

    /// <summary>
    /// Only "DARK" in any casing maps to DarkTheme; null, empty or anything else, such as "blue",
    /// becomes VanillaLightTheme.
    /// </summary>
    public static string NormalizeUiTheme(string? value)
        => string.Equals(value, DarkTheme, StringComparison.OrdinalIgnoreCase) ? DarkTheme : VanillaLightTheme;

    private static string LoadSharedUiTheme(string fallback)
    {
        try
        {
            if (!File.Exists(SharedThemePath))
            {
                return NormalizeUiTheme(fallback);
            }

            // The first trimmed line starting with "theme=" in any casing wins, e.g. "  Theme=dark
            // " yields "dark", normalized to "DARK".
            var theme = File.ReadLines(SharedThemePath)
                .Select(line => line.Trim())
                .FirstOrDefault(line => line.StartsWith("theme=", StringComparison.OrdinalIgnoreCase));
            return NormalizeUiTheme(theme is null ? fallback : theme["theme=".Length..]);
        }
        catch
        {
            return NormalizeUiTheme(fallback);
        }
    }
}
