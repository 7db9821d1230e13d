using System.Runtime.CompilerServices;

namespace ZenneTro.Tests;

/// <summary>Points the program's data folder (ApplicationData, XDG_CONFIG_HOME on Linux) at a temporary one before any test.</summary>
static class DataFolder
{
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "zennetro-tests-" + Guid.NewGuid().ToString("N"));
    internal static string Program => Path.Combine(Root, "ZenneTro");

    [ModuleInitializer]
    internal static void Init()
    {
        // GetFolderPath gives "" for a folder that does not exist.
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
    }
}
