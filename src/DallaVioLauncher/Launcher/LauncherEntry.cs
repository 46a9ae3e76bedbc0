/*
 * Program entry point that wraps the WPF application start with crash reporting. Main writes a
 * startup line to launcher-crash.txt under LocalApplicationData, or under the temp folder when
 * that fails, and then runs App. Unhandled exceptions and exceptions that escape startup are
 * appended to the same file with their whole inner-exception chain. Errors while writing the
 * report are swallowed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace DallaVio.Launcher;

internal static class LauncherEntry
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The handler only records the exception; it does not stop the process from terminating.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            StartupReport.Write("Unhandled exception", e.ExceptionObject as Exception);

        try
        {
            // The stage label only changes the log text; RunApplication runs the same way for
            // every argument.
            var stage = args.FirstOrDefault() switch
            {
                "--switch-update" => "update helper",
                "--confirm-update" => "update confirmation",
                "--rollback" => "rollback",
                _ => "launcher"
            };
            StartupReport.Write($"Starting {stage}");
            return RunApplication();
        }
        catch (Exception exception)
        {
            StartupReport.Write("Launcher terminated", exception);
            return 1;
        }
    }

    /// <summary>
    /// Keeping this call out of Main's compilation means a failure to load App's types is thrown
    /// inside Main's try block and gets logged.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RunApplication()
    {
        var application = new App();
        application.InitializeComponent();
        return application.Run();
    }
}

internal static class StartupReport
{
    private const string FileName = "launcher-crash.txt";

    internal static void Write(string stage, Exception? error = null)
    {
        try
        {
            // Three version components, e.g. "1.4.2"; an assembly without a version leaves the
            // field empty.
            var version = typeof(LauncherEntry).Assembly.GetName().Version?.ToString(3);
            var text = new StringBuilder()
                .AppendLine($"[{DateTimeOffset.Now:O}] DallaVio {version} | PID {Environment.ProcessId} | {stage}");
            if (error != null)
            {
                text.AppendLine($"{RuntimeInformation.OSDescription} | {RuntimeInformation.FrameworkDescription}");
                // Each exception in the inner chain adds its type, its HResult as eight hex digits
                // and its stack trace.
                for (Exception? current = error; current != null; current = current.InnerException)
                {
                    text.AppendLine($"{current.GetType().FullName} (0x{current.HResult:X8})");
                    text.AppendLine(new StackTrace(current).ToString());
                }
            }
            var content = text.ToString();
            try
            {
                Append(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DallaVio", "logs"), content);
            }
            catch (Exception)
            {
                // Any failure in the application-data folder falls back to the temp folder; if
                // that also fails, the outer catch discards the report.
                Append(Path.Combine(Path.GetTempPath(), "DallaVio", "logs"), content);
            }
        }
        catch (Exception)
        {
            // Startup diagnostics must not replace the original failure.
        }
    }

    private static void Append(string directory, string text)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileName);
        // IOExceptions on attempts 0 to 4 are retried after 20 ms, so there are at most six tries
        // before the exception propagates.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                using var file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                // Once the file passes 1 MiB it is emptied before the append, so the log starts
                // over instead of growing without limit.
                if (file.Length > 1024 * 1024)
                {
                    file.SetLength(0);
                }
                file.Seek(0, SeekOrigin.End);
                file.Write(Encoding.UTF8.GetBytes(text));
                file.Flush(true);
                return;
            }
            catch (IOException) when (attempt < 5)
            {
                Thread.Sleep(20);
            }
        }
    }
}
