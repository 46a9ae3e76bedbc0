/*
 * Starts the launcher and picks the role of this process from its command-line arguments. It can
 * be an update helper that runs the installer switch and exits with that result, or an instance
 * that hands off to an already prepared copy in another folder. Otherwise it becomes the single
 * interactive launcher, guarded by a session-wide named mutex. DirectDownload serves the play path
 * when the build carries a package hash. It downloads the desktop package from a primary host or a
 * mirror, checks its SHA-256, extracts it, health-checks its backend and only then commits it as
 * the active copy.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace DallaVio.Launcher;

public partial class App : Application
{
    private Mutex? instanceMutex;
    internal static string? Confirmation { get; private set; }
    internal static bool RolledBack { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // The list pattern needs at least four arguments with a numeric pid. A fifth argument is
        // passed on only when there are exactly five.
        if (e.Args is ["--switch-update", var source, var pidText, var hash, ..] && int.TryParse(pidText, out var pid))
        {
            try
            {
                Shutdown(WpfLauncherUpdateInstaller.Switch(source, pid, hash,
                    e.Args.Length == 5 ? e.Args[4] : null));
            }
            catch (Exception exception)
            {
                StartupReport.Write("Update helper failed", exception);
                DallaVio.Launcher.MainWindow.LogUpdateError(exception);
                Shutdown(1);
            }
            return;
        }
        // A confirming or rolled-back start skips the hand-off below, so this copy keeps running
        // instead of launching the prepared one.
        if (e.Args is ["--confirm-update", var path]) Confirmation = path;
        RolledBack = e.Args is ["--rollback"];
        if (Confirmation is null && !RolledBack && DirectDownload.OpenPreparedLauncher())
        {
            Shutdown();
            return;
        }
        // When the capture variable is set to any non-blank value, WPF renders in software for the
        // whole process.
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DALLAVIO_CAPTURE_PATH")))
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        // The Local\ prefix limits the name to the current Windows session. A second launcher in
        // the same session finds the mutex already created and exits, showing its message only
        // when it is not confirming an update.
        var mutex = new Mutex(initiallyOwned: true, @"Local\DallaVioLauncher", out var created);
        if (!created)
        {
            mutex.Dispose();
            if (Confirmation is null) MessageBox.Show("DallaVio уже запущен.", "DallaVio", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }
        instanceMutex = mutex;
        // The main window is set only after the mutex is owned, so a refused start never opens it.
        StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The field is set only when this process created and owns the mutex, so other starts skip
        // the release.
        instanceMutex?.ReleaseMutex();
        instanceMutex?.Dispose();
        base.OnExit(e);
    }
}

internal static class DirectDownload
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Reads the "DesktopPackageSha256" assembly metadata. A build without that key has direct
    /// download switched off. SingleOrDefault throws if the key appears twice.
    /// </summary>
    internal static bool Enabled => PackageHash is not null;
    private static readonly string? PackageHash = typeof(DirectDownload).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>()
        .SingleOrDefault(attribute => attribute.Key == "DesktopPackageSha256")?.Value;

    /// <summary>
    /// Starts DallaVio.exe from the active install folder and returns true when that folder differs
    /// from this process's own base directory. The comparison ignores case and trailing separators.
    /// Without an active folder, or when this process already runs from it, it returns false.
    /// </summary>
    internal static bool OpenPreparedLauncher()
    {
        var desktop = WpfLauncherUpdateInstaller.Active();
        if (desktop is null || string.Equals(desktop, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory),
                StringComparison.OrdinalIgnoreCase)) return false;
        WpfLauncherUpdateInstaller.Start(Path.Combine(desktop, "DallaVio.exe")).Dispose();
        return true;
    }

    /// <summary>
    /// Returns the backend folder of the active copy, downloading and installing it first when none
    /// exists, or null when direct download is off.
    /// </summary>
    internal static async Task<string?> PrepareOnPlay(Action<string> status, CancellationToken cancel)
    {
        if (!Enabled) return null;
        var desktop = WpfLauncherUpdateInstaller.Active();
        if (desktop is null)
        {
            var version = WpfLauncherUpdateInstaller.Version;
            status("Загрузка компонентов запуска…");
            var path = $"files/DallaVio-{version}.zip";
            // The package goes to a new temporary file that is deleted when the stream is disposed
            // at the end of this block.
            await using var archive = new FileStream(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip"),
                FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 131072, FileOptions.DeleteOnClose);
            await DownloadWithMirror(Http, archive, PackageHash!, path, status, cancel);
            desktop = await Task.Run(() => WpfLauncherUpdateInstaller.Extract(archive, version, PackageHash!), cancel);
            await JavaLauncherBridge.CheckHealthAsync(Path.Combine(desktop, "backend"), cancel);
            // Каталог целиком заведомо собран — только теперь активный указатель переписывания.
            WpfLauncherUpdateInstaller.Commit(desktop);
        }
        return Path.Combine(desktop, "backend");
    }

    /// <summary>
    /// Tries the primary host, then the mirror, restarting the download from an empty stream each
    /// time. Any failure on a host moves on to the next, including a stall, an HTTP error, an
    /// oversized package or a hash mismatch. Only cancellation by the caller stops the loop early.
    /// </summary>
    internal static async Task DownloadWithMirror(HttpClient http, Stream archive, string hash, string path,
        Action<string> status, CancellationToken cancel)
    {
        foreach (var root in new[] { "https://portal.example/downloads/", "https://mirror.example/" })
        {
            archive.Position = 0;
            archive.SetLength(0);
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            try
            {
                // This covers the wait for response headers. Inside the loop the timer is re-armed
                // before every read.
                idle.CancelAfter(TimeSpan.FromSeconds(20));
                using var response = await http.GetAsync(root + path, HttpCompletionOption.ResponseHeadersRead, idle.Token);
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(idle.Token);
                var buffer = new byte[128 * 1024];
                var lastMb = 0L;
                while (true)
                {
                    // 20 секунд без единого байта — не прогресс, а замороженный канал
                    // у провайдера. Дальше по порядку следует резервный хост.
                    idle.CancelAfter(TimeSpan.FromSeconds(20));
                    var count = await source.ReadAsync(buffer, idle.Token);
                    if (count == 0) break;
                    // Limits the package to 512 MiB.
                    if (archive.Position + count > 512L * 1024 * 1024) throw new InvalidDataException("Слишком большой пакет.");
                    await archive.WriteAsync(buffer.AsMemory(0, count), cancel);
                    // Whole mebibytes, truncated. For example, 3,500,000 bytes gives 3, and status
                    // updates only when this number changes.
                    var mb = archive.Position / 1024 / 1024;
                    if (mb != lastMb) { status($"Загрузка компонентов запуска · {mb} МБ"); lastMb = mb; }
                }
                archive.Position = 0;
                if (!Convert.ToHexString(await SHA256.HashDataAsync(archive, cancel)).Equals(hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Не совпала контрольная сумма компонентов запуска.");
                // The stream is rewound again after hashing, so the caller can read it from the
                // start.
                archive.Position = 0;
                return;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested) { throw; }
            catch
            {
                // Источник оборвал или заморозил передачу — переходим к резервному хосту.
            }
        }
        // Reached only after both hosts have failed.
        throw new HttpRequestException($"Загрузка не удалась с основного и резервного хоста ({path}).");
    }
}
