/*
 * The installation layout and the few operating-system services that the update, save and
 * settings code needs: the relative paths of the game's files under the root, the check for
 * cloud placeholders, file copies that keep antivirus errors recognisable, sparse output files,
 * and the locks that keep save work and game updates from overlapping.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace TimeSplitters.Launcher {
    public static class LauncherPlatform {
        /// <summary>
        /// The settings files relative to the root, in the fixed order GameSettings reads them:
        /// controls JSON, display, runtime key=value, Discord, frame rate, audio, graphics,
        /// audio mix and textures.
        /// </summary>
        public static string[] Settings(string root) {
            return new[] { "Settings/pc-controls.json", "Settings/pc-display.txt", "Settings/pc-runtime.txt", "Settings/pc-discord.txt",
                "Settings/pc-framerate.txt", "Settings/pc-audio.txt", "Settings/pc-graphics.txt", "Settings/pc-audio-mix.bin", "Settings/pc-textures.txt" };
        }
        public static string ManifestPath(string root) { return "BUILD.json"; }
        public static string GamePath(string root) { return "Bin/futureperfect_recomp.exe"; }
        public static string Data(string root) { return "Data"; }
        public static string Saves(string root) { return "Saves"; }
        public static string Music(string root) { return "Music"; }
        public static string Textures(string root) { return "Textures"; }
        /// <summary>The game's standard error for one launch, as LaunchGame writes it under Logs.</summary>
        public static string SessionLog(string tag) { return "Logs/" + tag + ".err"; }

        /// <summary>
        /// Launcher files other than the two executables and the manifest that a launcher package
        /// may carry: the executables' configuration files and files directly in Support/Launcher.
        /// </summary>
        public static bool LauncherResource(string name) {
            if (name == Core.LauncherName + ".config" || name == Core.AppPath + ".config") return true;
            string[] parts = name.Split('/');
            return parts.Length == 3 && parts[0] == "Support" && parts[1] == "Launcher" && name != Core.SelfManifest;
        }

        /// <summary>
        /// A cloud-synchronised file or folder whose data is fetched on access is a reparse point
        /// that still holds the user's real data, so it is not treated as a link.
        /// </summary>
        public static bool IsCloudPlaceholder(string path) {
            const int recallOnOpen = 0x40000, recallOnDataAccess = 0x400000;
            try { return ((int)File.GetAttributes(path) & (recallOnOpen | recallOnDataAccess)) != 0; }
            catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>Copies over any existing target and keeps the copy runnable.</summary>
        public static void CopyFile(string source, string destination) {
            AntivirusErrors.Copy(source, destination, true);
            ClearReadOnly(destination);
        }

        /// <summary>
        /// A file installed from a release must not stay read-only, or the next update could not
        /// replace it.
        /// </summary>
        public static void ClearReadOnly(string path) {
            FileAttributes attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DeviceIoControl(SafeFileHandle device, uint code, IntPtr input, int inputSize, IntPtr output, int outputSize, out int returned, IntPtr overlapped);

        /// <summary>
        /// Marks a new file as sparse on NTFS, so skipped runs of zero bytes take no disk space.
        /// Elsewhere, or where the volume refuses, the file stays a normal one.
        /// </summary>
        public static void PrepareSparse(FileStream stream) {
            const uint setSparse = 0x900C4;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
            int returned;
            try { DeviceIoControl(stream.SafeFileHandle, setSparse, IntPtr.Zero, 0, IntPtr.Zero, 0, out returned, IntPtr.Zero); }
            catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
        }

        /// <summary>
        /// Serialises work on saves, maps and music. Unless the caller already holds the
        /// installation mutex, it is taken too, so no launcher can be updating this installation.
        /// </summary>
        public static IDisposable AcquireSaveLock(string root, bool installationLockHeld) {
            Mutex installation = null;
            if (!installationLockHeld) installation = TakeInstallation(root, 0, "The launcher is busy with this installation. Close it, then try again.");
            try {
                string path = Core.PathIn(root, ".launcher/saves.lock");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                FileStream file;
                try { file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
                catch (IOException error) { throw new IOException("Another save task is running. Wait for it to finish, then try again.", error); }
                return new Hold(file, installation);
            } catch { if (installation != null) installation.ReleaseMutex(); throw; }
        }

        /// <summary>
        /// Taken by the update helper once the launcher has closed; it waits up to 30 seconds for a
        /// closing launcher to let go of the installation.
        /// </summary>
        public static IDisposable AcquireUpdateLock(string root) {
            return new Hold(null, TakeInstallation(root, 30000, "Another launcher is using this installation. No update was applied."));
        }

        static Mutex TakeInstallation(string root, int wait, string busyMessage) {
            var mutex = new Mutex(false, Core.MutexName(root));
            bool owned;
            try { owned = mutex.WaitOne(wait); } catch (AbandonedMutexException) { owned = true; }
            if (!owned) { mutex.Dispose(); throw new InvalidOperationException(busyMessage); }
            return mutex;
        }

        /// <summary>How the update helper reopens the launcher once a game change is done.</summary>
        public static ProcessStartInfo RestartInfo(string root) {
            return new ProcessStartInfo(Core.PathIn(root, Core.LauncherName)) { WorkingDirectory = root, UseShellExecute = true };
        }

        sealed class Hold : IDisposable {
            FileStream file; Mutex mutex;
            public Hold(FileStream file, Mutex mutex) { this.file = file; this.mutex = mutex; }
            public void Dispose() {
                if (file != null) { file.Dispose(); file = null; }
                if (mutex != null) { mutex.ReleaseMutex(); mutex.Dispose(); mutex = null; }
            }
        }
    }
}
