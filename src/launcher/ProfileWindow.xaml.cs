/*
 * Shows the saved username and signs the account out: the session ends first, then the stored
 * username is cleared and the dialog closes with a true result.
 */
using System;
using System.Windows;
using WpfApplication = System.Windows.Application;

namespace DallaVio.Launcher;

public partial class ProfileWindow : Window
{
    public ProfileWindow()
    {
        InitializeComponent();
        UsernameTextBox.Text = LauncherPreferences.Load().Username;
    }

    private async void SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If sign-out throws, the preferences below are left untouched and the window stays
            // open showing the error message.
            await AccountSession.SignOut();
            var pref = LauncherPreferences.Load();
            pref.Username = "";
            LauncherPreferences.Save(pref);
            // Setting DialogResult closes the modal window, and ShowDialog returns true to the
            // caller.
            DialogResult = true;
        }
        catch (Exception)
        {
            MessageBox.Show(this, "Не удалось завершить сеанс. Проверьте подключение.", "DallaVio");
        }
    }
}
