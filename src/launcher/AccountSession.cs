/*
 * Keeps the player's account login for the launcher. Login posts the nick and password, then
 * stores the returned token in a file under local app data, encrypted with Windows DPAPI for the
 * current user. ForGame trades that stored token for a game grant. When the token is missing,
 * cannot be decrypted or is answered with 401, ForGame discards it and asks again through the
 * Authorize dialog. SignOut revokes the token on the server and removes the file.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace DallaVio.Launcher;

internal static class AccountSession
{
    /// <summary>
    /// Shared by all account requests. Routes such as "game" resolve against the base address,
    /// whose trailing slash keeps the last path segment. A request that runs past 12 seconds fails
    /// with a timeout.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        BaseAddress = new Uri("https://portal.example/api/account/"),
        Timeout = TimeSpan.FromSeconds(12)
    };

    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DallaVio", "launcher", "account.dat");

    internal sealed record Grant(string Nick, string Token, string Uuid);

    /// <summary>
    /// Checks only that the file exists, so it stays true for a file that Load cannot decrypt.
    /// </summary>
    internal static bool IsLinked => File.Exists(FilePath);

    /// <summary>
    /// Returns the stored token as text, or null when there is no file or DPAPI refuses to decrypt
    /// it. Other I/O errors are not caught here.
    /// </summary>
    private static string? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser))
                : null;
        }
        catch (CryptographicException)
        {
            // Файл повреждён или привязан к другому профилю Windows. Чужой и битый ключ
            // одинаково не подходят: такой вход заменяем настоящей формой входа.
            return null;
        }
    }

    /// <summary>
    /// Sends a POST with no body to a route under the account base address, adding a Bearer header
    /// only when a credential is given. The caller owns the response and disposes it.
    /// </summary>
    private static async Task<HttpResponseMessage> Post(string route, string? credential, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, route);
        if (credential is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credential);
        return await Http.SendAsync(request, ct);
    }

    /// <summary>
    /// Tries the stored token first. On success the grant comes straight from the server. Only a
    /// 401 makes it delete the file and fall through to the dialog, whose fresh token is sent to
    /// "game" once more. Closing the dialog throws OperationCanceledException out of this method.
    /// </summary>
    internal static async Task<Grant> ForGame(Window owner)
    {
        var credential = Load();
        if (credential is not null)
        {
            using var response = await Post("game", credential, CancellationToken.None);
            if (response.IsSuccessStatusCode)
                return await response.Content.ReadFromJsonAsync<Grant>();
            // Any failure other than 401 throws here and leaves the stored token in place.
            if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
            File.Delete(FilePath);
        }
        var fresh = await Authorize(owner);
        using var retried = await Post("game", fresh.Token, CancellationToken.None);
        retried.EnsureSuccessStatusCode();
        return await retried.Content.ReadFromJsonAsync<Grant>();
    }

    internal sealed class LoginException(string message) : Exception(message);

    // Вход по игровому нику и паролю.
    internal static async Task<Grant> Login(string nick, string password)
    {
        // The nick is trimmed before sending, but the password is sent exactly as typed.
        using var response = await Http.PostAsJsonAsync("login", new { nickname = nick.Trim(), password });
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new LoginException("Проверь игровой ник и пароль.");
        if (response.StatusCode == HttpStatusCode.TooManyRequests) throw new LoginException("Слишком много попыток. Попробуй через минуту.");
        response.EnsureSuccessStatusCode();
        var grant = await response.Content.ReadFromJsonAsync<Grant>();
        // A response without a token or nick is rejected before anything is written to disk.
        if (grant is null || string.IsNullOrWhiteSpace(grant.Token) || string.IsNullOrWhiteSpace(grant.Nick))
            throw new InvalidDataException("Не удалось получить сеанс входа.");
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // The encrypted token goes to a uniquely named sibling file first and is then moved over
        // account.dat, so the real file is replaced in one step. After a successful move the
        // pending path no longer exists and the Delete in finally does nothing. It only clears
        // leftovers when writing or moving fails.
        var pending = FilePath + "." + Guid.NewGuid().ToString("N");
        try
        {
            var protectedGrant = ProtectedData.Protect(Encoding.UTF8.GetBytes(grant.Token), null,
                DataProtectionScope.CurrentUser);
            File.WriteAllBytes(pending, protectedGrant);
            File.Move(pending, FilePath, overwrite: true);
        }
        finally
        {
            File.Delete(pending);
        }
        return grant;
    }

    /// <summary>
    /// Shows a modal nick and password dialog over the owner window. Enter or the button accepts
    /// it, and closing the dialog throws OperationCanceledException.
    /// </summary>
    internal static Task<Grant> Authorize(Window owner)
    {
        var panel = new StackPanel { Margin = new Thickness(24) };
        var nick = new TextBox { MaxLength = 16 };
        var password = new PasswordBox { MaxLength = 128 };
        panel.Children.Add(new Label { Content = "Игровой ник", Target = nick });
        panel.Children.Add(nick);
        panel.Children.Add(new Label { Content = "Пароль", Target = password });
        panel.Children.Add(password);
        var submit = new Button { Content = "Войти", IsDefault = true, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(submit);
        var dialog = new Window
        {
            Owner = owner,
            Title = "Вход в DallaVio",
            Content = panel,
            Width = 340,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize
        };
        submit.Click += (_, _) => dialog.DialogResult = true;
        dialog.Loaded += (_, _) => nick.Focus();
        if (dialog.ShowDialog() != true) throw new OperationCanceledException();
        // Login builds its request body before its first await, so the password is already
        // captured when the box is cleared on the next line.
        var result = Login(nick.Text, password.Password);
        password.Clear();
        return result;
    }

    internal static async Task SignOut()
    {
        var credential = Load();
        if (credential is not null)
        {
            using var response = await Post("revoke", credential, CancellationToken.None);
            // A 401 means the server no longer accepts the token, so it counts as done. Any other
            // failure throws before the file is deleted, and the launcher stays linked.
            if (response.StatusCode != HttpStatusCode.Unauthorized) response.EnsureSuccessStatusCode();
        }
        File.Delete(FilePath);
    }
}
