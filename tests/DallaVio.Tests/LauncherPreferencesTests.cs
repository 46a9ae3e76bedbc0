/*
 * Tests LauncherPreferences against real files in the local app-data DallaVio/launcher folder: a
 * save and load round trip, a shared theme file that overrides the JSON, a damaged JSON that
 * yields defaults, and theme normalisation.
 */
using System.IO;

namespace DallaVio.Launcher;

public sealed class LauncherPreferencesTests
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaVio", "launcher");

    public LauncherPreferencesTests()
    {
        // Deleting the folder means each test starts with no saved settings or theme file.
        if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
    }

    [Fact]
    public void SaveThenLoadKeepsTheSettings()
    {
        LauncherPreferences.Save(new LauncherPreferences { RamMb = 6144, Username = "Steve", CloseAfterLaunch = true, UiTheme = "dark" });

        var loaded = LauncherPreferences.Load();

        Assert.Equal(6144, loaded.RamMb);
        Assert.Equal("Steve", loaded.Username);
        Assert.True(loaded.CloseAfterLaunch);
        Assert.Equal(LauncherPreferences.DarkTheme, loaded.UiTheme);
    }

    [Fact]
    public void SharedThemeFileWinsOverTheJson()
    {
        LauncherPreferences.Save(new LauncherPreferences { UiTheme = LauncherPreferences.DarkTheme });
        // The theme line in ui-theme.properties wins over the theme saved in the JSON, and the #
        // line is skipped.
        File.WriteAllText(Path.Combine(Folder, "ui-theme.properties"), "# game menus\ntheme=vanilla_light\n");

        Assert.Equal(LauncherPreferences.VanillaLightTheme, LauncherPreferences.Load().UiTheme);
    }

    [Fact]
    public void DamagedSettingsFileGivesTheDefaults()
    {
        Directory.CreateDirectory(Folder);
        // Truncated JSON gives the defaults: 4096 MB, an empty username and the vanilla light
        // theme.
        File.WriteAllText(Path.Combine(Folder, "wpf-settings.json"), "{ \"RamMb\": ");

        var loaded = LauncherPreferences.Load();

        Assert.Equal(4096, loaded.RamMb);
        Assert.Equal("", loaded.Username);
        Assert.Equal(LauncherPreferences.VanillaLightTheme, loaded.UiTheme);
    }

    /// <summary>
    /// "Dark" maps to the dark theme regardless of case, and an unknown value falls back to vanilla
    /// light.
    /// </summary>
    [Theory]
    [InlineData("Dark", LauncherPreferences.DarkTheme)]
    [InlineData("purple", LauncherPreferences.VanillaLightTheme)]
    public void ThemeIsNormalised(string? value, string expected)
        => Assert.Equal(expected, LauncherPreferences.NormalizeUiTheme(value));
}
