/*
 * Installs launcher updates side by side under the local application data folder. BeginAsync
 * checks the archive and unpacks it into a new versioned folder. It then starts a copy of this
 * executable with --switch-update, which runs Switch, and waits for that helper to signal a named
 * event. Switch waits for the old process to exit, starts the new release with --confirm-update
 * and, once that release signals ready, records it through Commit in active-release.txt. If the
 * switch fails, Switch marks the archive hash as failed and starts a rollback process instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using WpfApplication = System.Windows.Application;

namespace DallaVio.Launcher;

internal static class WpfLauncherUpdateInstaller
{
    /// <summary>
    /// Root is the folder under LocalApplicationData named DallaVio\desktop.
    /// </summary>
    internal static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DallaVio", "desktop");
    /// <summary>
    /// The running assembly's three-part version, for example "1.4.2".
    /// </summary>
    internal static readonly string Version = typeof(App).Assembly.GetName().Version!.ToString(3);
    private static readonly string ActiveFile = Path.Combine(Root, "active-release.txt");

    /// <summary>
    /// A release folder name is a three-part version, a hyphen and 32 lowercase hex digits, which
    /// is the form Extract builds.
    /// </summary>
    private static bool ReleaseName(string name) => Regex.IsMatch(name,
        @"\A[0-9]+\.[0-9]+\.[0-9]+-[a-f0-9]{32}\z");

    /// <summary>
    /// Returns the folder only if the name is well formed, the folder is a real directory and not a
    /// reparse point, and it holds the launcher executable, the backend executable, its config and
    /// the runtime bin folder; otherwise it returns null.
    /// </summary>
    private static string? Resolve(string name)
    {
        if (!ReleaseName(name)) return null;
        var directory = Path.Combine(Root, name);
        if (!Directory.Exists(directory) || File.GetAttributes(directory).HasFlag(FileAttributes.ReparsePoint))
            return null;
        if (!File.Exists(Path.Combine(directory, "DallaVio.exe")) ||
            !File.Exists(Path.Combine(directory, "backend", "DallaVioBackend.exe")) ||
            !File.Exists(Path.Combine(directory, "backend", "app", "DallaVioBackend.cfg")) ||
            !Directory.Exists(Path.Combine(directory, "backend", "runtime", "bin")))
            return null;
        return directory;
    }

    internal static string? Active()
    {
        if (!File.Exists(ActiveFile)) return null;
        // The file holds at most two names: the current release and, as a fallback, the one active
        // before it.
        foreach (var name in File.ReadLines(ActiveFile).Take(2))
        {
            // A name is skipped if its folder is incomplete or its version is older than the
            // running one, so the second line is used only when the first fails those checks.
            if (Resolve(name) is not { } release || System.Version.Parse(name.Split('-')[0]) < System.Version.Parse(Version)) continue;
            return release;
        }
        return null;
    }

    internal static void Commit(string directory)
    {
        var release = Path.GetFileName(directory);
        // The folder must sit directly under Root with a valid name and complete contents, or
        // nothing is recorded.
        if (!string.Equals(Resolve(release), directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Неполная версия лаунчера.");
        var previous = Active();
        var temp = Path.Combine(Root, ".active-" + Guid.NewGuid().ToString("N"));
        // The previous release becomes the fallback line unless there is none or it is this same
        // folder.
        File.WriteAllLines(temp, previous is null || previous == directory ? [release] : [release, Path.GetFileName(previous)]);
        // The full list goes to a temporary file first and is then moved over the active file,
        // replacing it.
        File.Move(temp, ActiveFile, true);
    }

    internal static string Extract(Stream archive, string version, string expectedHash)
    {
        // The hash covers the whole stream and is compared without regard to case.
        if (!Regex.IsMatch(version, @"\A[0-9]+\.[0-9]+\.[0-9]+\z") ||
            !Convert.ToHexString(SHA256.HashData(archive)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Проверка пакета лаунчера не пройдена.");
        // Hashing read the stream to its end, so it is rewound before extraction.
        archive.Position = 0;
        // A fresh GUID in "N" format makes the name unique and matches the 32-hex-digit part that
        // ReleaseName requires.
        var name = $"{version}-{Guid.NewGuid():N}";
        var directory = Path.Combine(Root, name);
        Directory.CreateDirectory(Root);
        if (Directory.Exists(directory)) throw new IOException("Каталог новой версии занят.");
        Directory.CreateDirectory(directory);
        try
        {
            ZipFile.ExtractToDirectory(archive, directory);
            return Resolve(name) ?? throw new InvalidDataException("Компоненты лаунчера отсутствуют.");
        }
        catch
        {
            // Any failure, including missing components, removes the partly extracted folder
            // before the exception propagates.
            Directory.Delete(directory, true);
            throw;
        }
    }

    internal static Process Start(string executable, params string[] args)
    {
        var start = new ProcessStartInfo(executable)
        {
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false
        };
        // ArgumentList passes each argument separately, so no manual quoting is needed.
        foreach (var arg in args) start.ArgumentList.Add(arg);
        return Process.Start(start) ?? throw new IOException("Не удалось открыть лаунчер.");
    }

    internal static async Task BeginAsync(LauncherUpdateInfo update)
    {
        // The marker is written by Switch after a failed switch, so the same archive hash is
        // refused afterward.
        if (File.Exists(Path.Combine(Root, "failed-" + update.Sha256)))
            throw new IOException("Этот выпуск уже не прошёл проверку запуска.");

        using var archive = File.OpenRead(update.ArchivePath);
        var directory = await Task.Run(() => Extract(archive, update.Version, update.Sha256));
        var token = Guid.NewGuid().ToString("N");
        // A manual-reset event that the helper sets through the handoff token once it has taken
        // over.
        using var accepted = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(token));
        using var helper = Start(Environment.ProcessPath!,
            "--switch-update", Path.GetFileName(directory), Environment.ProcessId.ToString(),
            update.Sha256, token);
        var timer = Stopwatch.StartNew();
        // The event is polled every 100 ms so that a helper exit or the 30-second limit can end
        // the wait.
        while (!accepted.WaitOne(0))
        {
            if (helper.HasExited) throw new IOException($"Процесс обновления завершился до установки (код {helper.ExitCode}).");
            if (timer.Elapsed > TimeSpan.FromSeconds(30))
            {
                if (!helper.HasExited) helper.Kill();
                throw new TimeoutException("Процесс обновления не подтвердил запуск.");
            }
            await Task.Delay(100);
        }
    }

    internal static int Switch(string name, int parentId, string hash, string? handoff = null)
    {
        // Only a 64-character lowercase hex hash is accepted, because it becomes part of the
        // failure marker's file name.
        if (!Regex.IsMatch(hash, @"\A[a-f0-9]{64}\z")) return 1;
        // The Local\ mutex allows one switch at a time in the session; a second helper exits at
        // once with 1.
        using var single = new Mutex(true, @"Local\DallaVioReleaseSwitch", out var owns);
        if (!owns) return 1;
        var directory = Resolve(name) ?? throw new InvalidDataException("Повреждён пакет обновления.");
        if (handoff is not null)
        {
            // Signals the waiting BeginAsync that this helper has taken over.
            using var accepted = EventWaitHandle.OpenExisting(EventName(handoff));
            accepted.Set();
        }

        try
        {
            using var parent = Process.GetProcessById(parentId);
            // ArgumentException means the parent has already exited, so the switch goes ahead; a
            // parent still running after 60 seconds aborts it.
            if (!parent.WaitForExit(60000)) return 1;
        }
        catch (ArgumentException)
        {
        }

        var token = Guid.NewGuid().ToString("N");
        using var ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(token));
        Process? child = null;
        try
        {
            child = Start(Path.Combine(directory, "DallaVio.exe"), "--confirm-update", token);
            var timer = Stopwatch.StartNew();
            while (!child.HasExited && timer.Elapsed < TimeSpan.FromSeconds(90))
            {
                // The ready event counts only while the new release is still running; each wait
                // lasts up to 150 ms, for 90 seconds in total.
                if (ready.WaitOne(150) && !child.HasExited)
                {
                    Commit(directory);
                    return 0;
                }
            }
            throw new IOException("Новая версия не подтвердила готовность.");
        }
        catch (Exception exception)
        {
            StartupReport.Write("Update switch failed", exception);
            MainWindow.LogUpdateError(exception);
            // A new release still running is killed together with its child processes before the
            // rollback.
            if (child is { HasExited: false })
            {
                child.Kill(true);
                child.WaitForExit(10000);
            }
            try
            {
                // The marker records the folder name under the hash, so BeginAsync refuses this
                // archive later.
                File.WriteAllText(Path.Combine(Root, "failed-" + hash), name);
            }
            catch (IOException writeException)
            {
                MainWindow.LogUpdateError(writeException);
            }
            // The rollback process is started and its handle released at once; this helper does
            // not wait for it.
            Start(Environment.ProcessPath!, "--rollback").Dispose();
            return 1;
        }
        finally
        {
            child?.Dispose();
        }
    }

    internal static string EventName(string token) =>
        @"Local\DallaVioReady-" + Guid.ParseExact(token, "N").ToString("N");
}
