/*
 * Appends UTC-stamped lines to .launcher/launcher.log under the given root, serialized by one
 * lock. The file is emptied once it passes the size cap. I/O and permission errors are swallowed
 * so logging never interrupts the launcher.
 */
using System.IO;

namespace TimeSplitters.Launcher {
    // Centralized, size-capped, best-effort diagnostics.
    public static class LauncherLog {
        static readonly object gate = new object();

        public static void Write(string root, string text) {
            lock (gate) {
                try {
                    var file = Core.PathIn(root, ".launcher/launcher.log");
                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    if (File.Exists(file) && new FileInfo(file).Length > 1048576L)
                        File.WriteAllText(file, "");
                    File.AppendAllText(file, System.DateTime.UtcNow.ToString("u") + " " + text
                        + System.Environment.NewLine);
                } catch (IOException) { } catch (System.UnauthorizedAccessException) { }
            }
        }
    }
}
