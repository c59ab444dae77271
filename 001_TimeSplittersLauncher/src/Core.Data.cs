/*
 * Holds the fixed names of the launcher's own files and the shared check that turns a false
 * condition into an InvalidDataException with the given message, used by every update validation.
 */
using System.IO;

namespace TimeSplitters.Launcher
{
    public static partial class Core
    {
        public const string LauncherName = "TimeSplitters Launcher.exe", AppName = "TimeSplitters.App.exe", AppPath = "Bin/" + AppName, SelfManifest = "Support/Launcher/manifest.json";

        public static bool LauncherFile(string name) => name == LauncherName || name == AppPath || name == SelfManifest || LauncherPlatform.LauncherResource(name);

        public static void Require(bool value, string message)
        {
            if (!value) throw new InvalidDataException(message);
        }
    }
}
