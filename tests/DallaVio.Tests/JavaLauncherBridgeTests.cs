/*
 * Runs JavaLauncherBridge against a stub backend and a temporary update folder, both supplied
 * through environment variables. Launch tests check the messages and exit code for a valid and an
 * empty session. Update tests write a latest.properties offer, optionally with a zip, and check
 * the reported update, the up-to-date case and the missing-archive error.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace DallaVio.Launcher;

public sealed class JavaLauncherBridgeTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty update folder.
    /// </summary>
    private readonly string updates = Directory.CreateTempSubdirectory("dallavio-updates-").FullName;

    public JavaLauncherBridgeTests()
    {
        var root = AppContext.BaseDirectory;
        // Climbs parent folders from the test output directory until one contains stubs/backend.
        while (!Directory.Exists(Path.Combine(root, "stubs", "backend")))
            root = Path.GetDirectoryName(root)!;
        // These variables are process-wide and are set before any bridge is created.
        Environment.SetEnvironmentVariable("DALLAVIO_BACKEND_ROOT", Path.Combine(root, "stubs", "backend"));
        Environment.SetEnvironmentVariable("DALLAVIO_UPDATE_DIR", updates);
    }

    /// <summary>
    /// Launches as Steve with 6144 MB and uuid-42, collecting every bridge message, and returns the
    /// exit code with the messages.
    /// </summary>
    private static async Task<(int Code, List<BridgeMessage> Messages)> Launch(string session)
    {
        var messages = new List<BridgeMessage>();
        var preferences = new LauncherPreferences { Username = "Steve", RamMb = 6144 };
        var code = await new JavaLauncherBridge().LaunchAsync(preferences, session, "uuid-42", messages.Add);
        return (code, messages);
    }

    /// <summary>
    /// The offer is mandatory and its notes contain a pipe. The zip holds one empty entry so the
    /// hash is taken from a real file.
    /// </summary>
    private void Offer(string version, bool withArchive)
    {
        File.WriteAllText(Path.Combine(updates, "latest.properties"),
            $"version={version}\nmandatory=true\nnotes=Новые новости | и тема\n");
        if (withArchive)
        {
            using var zip = ZipFile.Open(Path.Combine(updates, $"DallaVio-{version}.zip"), ZipArchiveMode.Create);
            zip.CreateEntry("DallaVio.exe");
        }
    }

    [Fact]
    public async Task PlayReportsProgressThenTheGame()
    {
        var (code, messages) = await Launch("session-token");

        Assert.Equal(0, code);
        Assert.Equal("PROGRESS", messages[0].Type);
        // Exactly one GAME message must mention the name, UUID and RAM, showing that the
        // preferences reach the backend.
        var game = Assert.Single(messages, message => message.Type == "GAME");
        Assert.Contains("Steve", game.Text);
        Assert.Contains("uuid-42", game.Text);
        Assert.Contains("6144", game.Text);
    }

    [Fact]
    public async Task PlayWithoutSessionReportsAnError()
    {
        var (code, messages) = await Launch("");

        Assert.NotEqual(0, code);
        // An empty session yields a nonzero code and exactly one message, of type ERROR.
        Assert.Equal("ERROR", Assert.Single(messages).Type);
    }

    [Fact]
    public async Task NewerOfferedVersionIsAnUpdate()
    {
        Offer("1.4.2", withArchive: true);
        var progress = new List<string>();

        var result = await new JavaLauncherBridge().CheckForUpdateAsync(progress.Add);

        var archive = Path.Combine(updates, "DallaVio-1.4.2.zip");
        Assert.NotEmpty(progress);
        Assert.False(result.UpToDate);
        // The notes keep their pipe intact, and the hash is the lowercase hex SHA-256 of the zip
        // on disk.
        Assert.Equal(
            new LauncherUpdateInfo("1.4.2", true, "Новые новости | и тема", archive,
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(archive))).ToLowerInvariant()),
            result.Update);
    }

    [Fact]
    public async Task NothingOfferedIsUpToDate()
    {
        var result = await new JavaLauncherBridge().CheckForUpdateAsync(_ => { });

        Assert.True(result.UpToDate);
        Assert.Null(result.Update);
    }

    [Fact]
    public async Task MissingArchiveFailsWithTheCoreText()
    {
        Offer("2.0.0", withArchive: false);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new JavaLauncherBridge().CheckForUpdateAsync(_ => { }));

        // Without the zip the check throws InvalidOperationException whose message names the
        // offered version.
        Assert.Contains("2.0.0", error.Message);
    }
}
