/*
 * Points XDG_DATA_HOME at a new temporary folder before any test runs.
 */
using System.IO;
using System.Runtime.CompilerServices;

namespace DallaVio.Launcher;

internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void UseTemporaryAppData()
        => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("dallavio-").FullName);
}
