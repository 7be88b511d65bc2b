using System.Runtime.CompilerServices;
using Xunit;

// The model and the update center are single shared instances, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Yikou.Tests;

static class Setup
{
    /// <summary>
    /// Runs before any test touches BreathModel.Shared: prefs live in a fresh folder (on Linux the
    /// roaming folder follows XDG_CONFIG_HOME), seeded with a stored shortcut that breaks the rules.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepPrefsApart()
    {
        var config = Directory.CreateTempSubdirectory("yikou-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        Directory.CreateDirectory(Path.Combine(config, "Yikou"));
        File.WriteAllText(Path.Combine(config, "Yikou", "prefs.json"),
            """{"HotKeyCode": 65, "HotKeyModifiers": 4}""");
    }
}
