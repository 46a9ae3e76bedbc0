/*
 * Runs the launcher's main window, which checks for a launcher update, confirms a fresh update and
 * starts the game. On load it may ask the Java bridge for an update, offers it unless it is
 * mandatory, and shuts the app down once the installer has begun. On first render it signals the
 * update installer's named event if the app was started with a confirmation token, and reports a
 * rollback. Play prepares the backend, gets an account grant, stores the nick and launches through
 * the bridge, routing bridge messages to the progress bar and status text.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace DallaVio.Launcher;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        RefreshProfile();
    }

    /// <summary>
    /// Appends one line with an ISO 8601 round-trip timestamp and the full exception text to
    /// launcher-update.txt under the local app-data DallaVio/logs folder. It is used by the
    /// confirmation handshake and the update check, and any failure while writing is swallowed.
    /// </summary>
    internal static void LogUpdateError(Exception exception)
    {
        try
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "DallaVio", "logs");
            // CreateDirectory does nothing when the folder already exists, so it can run on every
            // call.
            Directory.CreateDirectory(directory);
            File.AppendAllText(Path.Combine(directory, "launcher-update.txt"),
                $"[{DateTimeOffset.Now:O}] {exception}{Environment.NewLine}");
        }
        catch (Exception)
        {
            // Журнал обновления не должен ломать помощник обновления.
        }
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        Weather.SetMotion(true);
        // The update check runs only when DirectDownload is not enabled; its exceptions are caught
        // inside CheckForUpdate, so this async void handler does not throw.
        if (!DirectDownload.Enabled)
        {
            await CheckForUpdate();
        }
    }

    private void Window_ContentRendered(object? sender, EventArgs e)
    {
        // ContentRendered fires after the first frame is drawn, so the event is set only once the
        // window has actually appeared. OpenExisting throws when no such event exists, and that
        // error is logged rather than shown.
        if (App.Confirmation is { } token)
        {
            try
            {
                using var ready = EventWaitHandle.OpenExisting(WpfLauncherUpdateInstaller.EventName(token));
                ready.Set();
            }
            catch (Exception exception)
            {
                LogUpdateError(exception);
            }
        }
        if (App.RolledBack)
        {
            MessageBox.Show(this, "Обновление не установилось. Запущена предыдущая версия лаунчера.", "DallaVio");
        }
    }

    private async Task CheckForUpdate()
    {
        try
        {
            // Progress text from the bridge is streamed into StatusText and cleared once the check
            // finishes.
            var result = await new JavaLauncherBridge().CheckForUpdateAsync(text => StatusText.Text = text);
            StatusText.Text = "";
            if (result.Update is not { } update)
            {
                return;
            }
            // A mandatory update short-circuits the condition, so no prompt is shown and
            // installation starts straight away.
            if (!update.Mandatory && MessageBox.Show(this,
                    $"Доступна версия лаунчера {update.Version}.\n\n{update.ReleaseNotes}\n\nУстановить сейчас?",
                    "DallaVio", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            StatusText.Text = $"Установка обновления {update.Version}…";
            await WpfLauncherUpdateInstaller.BeginAsync(update);
            // Shutdown is reached only if BeginAsync completes without throwing; otherwise the
            // error is logged and shown in the status text.
            Application.Current.Shutdown();
        }
        catch (Exception exception)
        {
            LogUpdateError(exception);
            StatusText.Text = "Не удалось обновить лаунчер: " + exception.Message;
        }
    }

    private async void PlayButton_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during a launch so a second one cannot start, and finally
        // re-enables it after success, cancellation or error.
        PlayButton.IsEnabled = false;
        try
        {
            var preparedBackend = await DirectDownload.PrepareOnPlay(text => StatusText.Text = text, CancellationToken.None);
            var grant = await AccountSession.ForGame(this);
            // The nick is saved before launching, and the same preferences object is passed to
            // ShowMessage so CloseAfterLaunch is read from that copy.
            var preferences = RememberNick(grant.Nick);
            await new JavaLauncherBridge().LaunchAsync(preferences, grant.Token, grant.Uuid,
                message => ShowMessage(message, preferences), CancellationToken.None, preparedBackend);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
            MessageBox.Show(this, exception.Message, "DallaVio");
        }
        finally
        {
            PlayButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// PROGRESS with no percent shows 0. Message types other than the four handled here change
    /// nothing in the window.
    /// </summary>
    private void ShowMessage(BridgeMessage message, LauncherPreferences preferences)
    {
        switch (message.Type)
        {
            case "PROGRESS":
                PlayProgress.Value = message.Percent ?? 0;
                StatusText.Text = message.Text;
                break;
            case "GAME":
                PlayProgress.Value = 100;
                StatusText.Text = "Игра запущена. " + message.Text;
                if (preferences.CloseAfterLaunch)
                {
                    Close();
                }
                break;
            case "ERROR":
                StatusText.Text = message.Text;
                MessageBox.Show(this, message.Text, "DallaVio");
                break;
            case "EXIT":
                PlayProgress.Value = 0;
                StatusText.Text = "Игра завершена.";
                break;
        }
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.ShowDialog();
    }

    private async void ProfileButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (AccountSession.IsLinked)
            {
                new ProfileWindow { Owner = this }.ShowDialog();
            }
            else
            {
                RememberNick((await AccountSession.Authorize(this)).Nick);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "DallaVio");
        }
        // Sits outside the try, so the caption is refreshed after every path, including
        // cancellation and errors.
        RefreshProfile();
    }

    private void NewsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NewsList.SelectedItem is not LauncherNews article)
        {
            return;
        }
        // Clearing the selection lets the same article be opened again; the SelectionChanged this
        // raises has no item and returns at the check above.
        NewsList.SelectedItem = null;
        new NewsWindow(article) { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Loads, changes and saves the preferences so other stored settings are kept, and returns the
    /// saved object.
    /// </summary>
    private LauncherPreferences RememberNick(string nick)
    {
        var preferences = LauncherPreferences.Load();
        preferences.Username = nick;
        LauncherPreferences.Save(preferences);
        RefreshProfile();
        return preferences;
    }

    private void RefreshProfile()
    {
        var nick = LauncherPreferences.Load().Username;
        // A null or empty username shows the sign-in caption instead.
        ProfileButton.Content = string.IsNullOrEmpty(nick) ? "Войти" : nick;
    }
}
