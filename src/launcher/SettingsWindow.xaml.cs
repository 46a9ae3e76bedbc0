/*
 * Edits launcher preferences in a modal dialog. The controls are filled from LauncherPreferences
 * on open, and the values are written back only when Save is clicked, which closes the dialog with
 * a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WpfApplication = System.Windows.Application;

namespace DallaVio.Launcher;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        var pref = LauncherPreferences.Load();
        RamSlider.Value = pref.RamMb;
        CloseAfterLaunchCheckBox.IsChecked = pref.CloseAfterLaunch;
        // A stored theme that matches no combo item leaves nothing selected, so the first item is
        // used instead.
        ThemeComboBox.SelectedValue = pref.UiTheme;
        if (ThemeComboBox.SelectedIndex < 0)
        {
            ThemeComboBox.SelectedIndex = 0;
        }

        RefreshRamText();
    }

    private void RamSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        RefreshRamText();
    }

    private void RefreshRamText()
    {
        // ValueChanged can fire while InitializeComponent is still building the tree and before
        // RamValueText is assigned, so the null check skips that early call.
        if (RamValueText is not null)
        {
            RamValueText.Text = $"{Math.Round(RamSlider.Value)} МБ";
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Preferences are reloaded, not built fresh, so fields this dialog does not edit keep
        // their saved values.
        var pref = LauncherPreferences.Load();

        // The slider value is a double, so it is rounded to whole megabytes; for example, 4095.6
        // becomes 4096.
        pref.RamMb = (int)Math.Round(RamSlider.Value);
        // A null (indeterminate) checkbox state counts as false.
        pref.CloseAfterLaunch = CloseAfterLaunchCheckBox.IsChecked == true;
        pref.UiTheme = LauncherPreferences.NormalizeUiTheme(ThemeComboBox.SelectedValue as string);

        LauncherPreferences.Save(pref);
        DialogResult = true;
    }
}
