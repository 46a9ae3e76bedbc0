/*
 * Runs a separate backend process and exchanges pipe-separated text lines with it over redirected
 * stdout and stderr. Launching the game, checking for launcher updates and the health check all
 * build their start info through CreateStartInfo, from a BackendLayout that is either given as a
 * folder or located by BackendLayout.Find. Game launch turns stdout lines into BridgeMessage
 * values and stderr lines into LOG messages for the caller's callback, while the update check
 * parses its own line protocol into a LauncherUpdateCheckResult. Both pipes are drained at the
 * same time, so a full pipe never stalls the child.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DallaVio.Launcher;

public sealed class JavaLauncherBridge
{
    public async Task<int> LaunchAsync(
        LauncherPreferences preferences,
        string gameSession,
        string gameUuid,
        Action<BridgeMessage> onMessage,
        CancellationToken cancellationToken = default,
        string? preparedBackend = null)
    {
        // With preparedBackend the folder's DallaVioBackend.exe is used without an existence
        // check, so a missing file only fails at Process.Start.
        var startInfo = CreateStartInfo(preparedBackend == null
            ? BackendLayout.Find()
            : new BackendLayout(preparedBackend,
                Path.Combine(preparedBackend, "DallaVioBackend.exe"),
                null));
        // Session and UUID go through environment variables, not the argument list, which keeps
        // them out of the command line.
        startInfo.Environment["DALLAVIO_GAME_SESSION"] = gameSession;
        startInfo.Environment["DALLAVIO_GAME_UUID"] = gameUuid;
        startInfo.ArgumentList.Add("--username");
        startInfo.ArgumentList.Add(preferences.Username);
        startInfo.ArgumentList.Add("--ram");
        startInfo.ArgumentList.Add(preferences.RamMb.ToString());
        startInfo.ArgumentList.Add("--ui-theme");
        startInfo.ArgumentList.Add(preferences.UiTheme);

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
        {
            throw new InvalidOperationException("Не удалось запустить ядро DallaVio.");
        }

        // Stderr is pumped alongside the stdout loop, so LOG messages from stderr reach onMessage
        // interleaved with stdout messages in no fixed order.
        var errorPump = PumpErrorsAsync(process, onMessage, cancellationToken);
        // The loop ends when the backend closes stdout; blank lines, which Parse returns as null,
        // are dropped.
        while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
        {
            var message = BridgeMessage.Parse(line);
            if (message is not null)
            {
                onMessage(message);
            }
        }

        await process.WaitForExitAsync(cancellationToken);
        await errorPump;
        // The backend's exit code is returned as is; the caller decides what nonzero means.
        return process.ExitCode;
    }

    public async Task<LauncherUpdateCheckResult> CheckForUpdateAsync(
        Action<string> onProgress,
        CancellationToken cancellationToken = default)
    {
        var startInfo = CreateStartInfo(BackendLayout.Find());
        startInfo.ArgumentList.Add("--check-launcher-update");
        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
        {
            throw new InvalidOperationException("Не удалось запустить проверку обновлений DallaVio.");
        }

        // Stderr is collected in the background and used only to build the message for a nonzero
        // exit.
        var errors = process.StandardError.ReadToEndAsync(cancellationToken);
        LauncherUpdateInfo? update = null;
        var upToDate = false;

        while (await process.StandardOutput.ReadLineAsync(cancellationToken) is { } line)
        {
            // Expected lines look like "UPDATE|1.2.0|true|notes|path|hash", where notes and path
            // are base64url, so they can carry pipes and line breaks without breaking this split.
            var parts = line.Split('|');
            if (parts.Length >= 2 && parts[0] == "UPDATE_PROGRESS")
            {
                onProgress(parts[1]);
                continue;
            }
            // UPDATE needs exactly six fields; a later UPDATE line replaces an earlier one, and an
            // unparsable mandatory flag counts as false.
            if (parts.Length == 6 && parts[0] == "UPDATE")
            {
                update = new LauncherUpdateInfo(
                    parts[1],
                    bool.TryParse(parts[2], out var mandatory) && mandatory,
                    DecodeBase64Url(parts[3]),
                    DecodeBase64Url(parts[4]),
                    parts[5]);
                continue;
            }
            // A bare "UP_TO_DATE" with no second field is ignored like any unknown line.
            if (parts.Length >= 2 && parts[0] == "UP_TO_DATE")
            {
                upToDate = true;
                continue;
            }
            if (parts.Length >= 2 && parts[0] == "ERROR")
            {
                // An ERROR line aborts at once while the backend may still be running; the using
                // block then disposes the process.
                throw new InvalidOperationException(parts[1]);
            }
        }

        await process.WaitForExitAsync(cancellationToken);
        var stderr = await errors;
        // A nonzero exit overrides anything parsed; the message is the trimmed stderr, or a
        // generic text when stderr is blank.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(stderr)
                ? "Проверка обновлений завершилась с ошибкой."
                : stderr.Trim());
        }
        // Both UpToDate false and Update null are possible when the backend printed neither line.
        return new LauncherUpdateCheckResult(upToDate, update);
    }

    /// <summary>
    /// Passes only when the backend at root exits with code 0 and prints exactly "READY|" plus
    /// WpfLauncherUpdateInstaller.Version, e.g. "READY|1.4.2" for version 1.4.2.
    /// </summary>
    internal static async Task CheckHealthAsync(string root, CancellationToken cancel)
    {
        var startInfo = CreateStartInfo(new(root, Path.Combine(root, "DallaVioBackend.exe"), null));
        startInfo.ArgumentList.Add("--launcher-health");
        using var process = Process.Start(startInfo) ?? throw new IOException("Не удалось открыть игровое ядро.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The 25-second limit is linked to the caller's token, so either one cancels the reads and
        // the wait.
        timeout.CancelAfter(TimeSpan.FromSeconds(25));
        try
        {
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            // On timeout WhenAll throws OperationCanceledException, and the finally block then
            // kills the whole process tree if it is still running.
            await Task.WhenAll(output, error, process.WaitForExitAsync(timeout.Token));
            if (process.ExitCode != 0 || (await output).Trim() != "READY|" + WpfLauncherUpdateInstaller.Version)
                throw new IOException("Игровое ядро не подтвердило версию.");
        }
        finally
        {
            if (!process.HasExited) process.Kill(true);
        }
    }

    private static ProcessStartInfo CreateStartInfo(BackendLayout backend)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = backend.Executable,
            WorkingDirectory = backend.Root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };

        // LauncherJar is set only in the development layout, where Executable is a Java runtime;
        // these JVM arguments must come first, so callers add their own arguments after
        // CreateStartInfo returns.
        if (backend.LauncherJar is not null)
        {
            startInfo.ArgumentList.Add("-Dfile.encoding=UTF-8");
            startInfo.ArgumentList.Add("-cp");
            startInfo.ArgumentList.Add(backend.LauncherJar);
            startInfo.ArgumentList.Add("ru.pelretec.prisonlauncher.bridge.WpfBridgeMain");
        }

        return startInfo;
    }

    private static string DecodeBase64Url(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url omits: a length of 6 gets (4 - 2) % 4 = 2 '='
        // characters, and a length of 8 gets none; malformed input throws FormatException to the
        // caller.
        base64 = base64.PadRight(base64.Length + ((4 - base64.Length % 4) % 4), '=');
        return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
    }

    private sealed record BackendLayout(string Root, string Executable, string? LauncherJar)
    {
        /// <summary>
        /// Lookup order: the DALLAVIO_BACKEND_ROOT folder, then a backend folder beside the app,
        /// then a fixed development checkout; a configured root without the exe is skipped.
        /// </summary>
        public static BackendLayout Find()
        {
            var configured = Environment.GetEnvironmentVariable("DALLAVIO_BACKEND_ROOT");
            if (!string.IsNullOrWhiteSpace(configured)
                && FindPackaged(configured) is { } configuredBackend)
            {
                return configuredBackend;
            }
            if (FindPackaged(Path.Combine(AppContext.BaseDirectory, "backend")) is { } packaged)
            {
                return packaged;
            }

            const string developmentRoot = @"E:\PelretecPrison\Development\PrisonLauncher";
            const string development = @"C:\Program Files\Eclipse Adoptium\jdk-21.0.11.10-hotspot\bin\java.exe";
            // Among matching jars, the one whose path sorts last as a string is used.
            var jar = Directory.Exists(Path.Combine(developmentRoot, "target"))
                ? Directory.GetFiles(Path.Combine(developmentRoot, "target"), "DallaVioLauncher-*.jar").OrderDescending().FirstOrDefault()
                : null;
            if (File.Exists(development) && jar is not null)
            {
                return new BackendLayout(developmentRoot, development, jar);
            }

            // Reached only when none of the three locations yields a backend.
            throw new FileNotFoundException("Не найдено ядро DallaVio. Переустановите лаунчер или восстановите папку backend.");
        }

        private static BackendLayout? FindPackaged(string root)
        {
            var executable = Path.Combine(root, "DallaVioBackend.exe");
            return File.Exists(executable) ? new BackendLayout(root, executable, null) : null;
        }
    }

    private static async Task PumpErrorsAsync(Process process, Action<BridgeMessage> onMessage, CancellationToken cancellationToken)
    {
        // Blank stderr lines are skipped; the others are trimmed and sent as LOG with no percent.
        while (await process.StandardError.ReadLineAsync(cancellationToken) is { } line)
        {
            if (!string.IsNullOrWhiteSpace(line))
            {
                onMessage(new BridgeMessage("LOG", null, line.Trim()));
            }
        }
    }
}

/// <summary>
/// ReleaseNotes and ArchivePath hold already-decoded text, while Sha256 is kept exactly as
/// received.
/// </summary>
public sealed record LauncherUpdateInfo(
    string Version,
    bool Mandatory,
    string ReleaseNotes,
    string ArchivePath,
    string Sha256);

public sealed record LauncherUpdateCheckResult(
    bool UpToDate,
    LauncherUpdateInfo? Update);

public sealed record BridgeMessage(string Type, int? Percent, string Text)
{
    public static BridgeMessage? Parse(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return null;
        // At most three parts, so any text after the second pipe keeps its own pipes.
        var parts = line.Split('|', 3);
        // "PROGRESS|150|x" gives percent 100 after clamping, and "PROGRESS|abc|x" falls through to
        // LOG. GAME and the other typed messages keep only the second field, and unknown prefixes
        // become LOG carrying the whole original line.
        return parts[0] switch
        {
            "PROGRESS" when parts.Length == 3 && int.TryParse(parts[1], out var percent) => new("PROGRESS", Math.Clamp(percent, 0, 100), parts[2]),
            "GAME" when parts.Length >= 2 => new("GAME", 100, parts[1]),
            "EXIT" when parts.Length >= 2 => new("EXIT", null, parts[1]),
            "ERROR" when parts.Length >= 2 => new("ERROR", null, parts[1]),
            _ => new("LOG", null, line)
        };
    }
}
