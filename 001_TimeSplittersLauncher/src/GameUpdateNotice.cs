/*
 * The file through which the launcher tells the running game that a newer release is published
 * on the selected channel (TSFP_GAME_UPDATE_NOTICE). It holds the newer release's tag and
 * channel, and is removed when no newer release is known.
 */
using System;
using System.IO;

namespace TimeSplitters.Launcher {
    public static class GameUpdateNotice {
        public static string Path(string root) { return Core.PathIn(root, ".launcher/game-update.json"); }

        /// <summary>Never throws: a notice that cannot be written is only logged.</summary>
        public static void Publish(string root, Release release, string channel) {
            try {
                string path = Path(root);
                if (release == null || release.Tag == Core.InstalledVersion(root)) { if (File.Exists(path)) File.Delete(path); return; }
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                Core.Write(path, Json.Encode(new { channel = channel, tag = release.Tag, name = release.Name, published = release.Published }));
            } catch (Exception error) { LauncherLog.Write(root, "Game update notice: " + error.Message); }
        }
    }
}
