using System.Runtime.CompilerServices;

namespace ValroRio.Tests;

/// <summary>Points AppSettings.DataDir at a temporary folder once for the whole test run.</summary>
static class TestDataDir
{
    [ModuleInitializer]
    internal static void Init() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("valrorio-tests-").FullName);
}
