/*
 * The text a recovery panel shows after a failed operation: a title, what happened and what the
 * player can do, and the label of the button that tries again. Antivirus blocks, cancelled or
 * paused work, connection problems, a full disk and denied access each get their own advice;
 * anything else shows the error's own message.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;

namespace TimeSplitters.Launcher {
    public sealed class RecoveryInfo {
        public string Title, Message, RetryLabel = "Retry";

        public static RecoveryInfo From(Exception error, bool download = false) {
            string unchanged = download ? " The installed release is unchanged." : "";
            if (AntivirusErrors.Find(error) != null)
                return new RecoveryInfo { Title = "Antivirus blocked a file", Message = "Windows security or your antivirus blocked or removed a launcher file. " + error.Message + " Restore it from quarantine or protection history, allow this installation folder, then retry." + unchanged };
            if (error is OperationCanceledException)
                return new RecoveryInfo { Title = download ? "Download paused" : "Operation cancelled", Message = download ? "Matching saved downloads resume automatically." + unchanged : "Nothing else was changed.", RetryLabel = download ? "Resume download" : "Retry" };
            if (error is HttpRequestException || error is WebException || error is TimeoutException)
                return new RecoveryInfo { Title = "Connection problem", Message = "GitHub could not be reached. Check your internet connection, then retry." + unchanged };
            var io = error as IOException;
            if (io != null && ((io.HResult & 0xFFFF) == 112 || (io.HResult & 0xFFFF) == 39))
                return new RecoveryInfo { Title = "Not enough disk space", Message = "Free some space on this drive, then retry." + unchanged };
            if (error is UnauthorizedAccessException)
                return new RecoveryInfo { Title = "Access denied", Message = "Windows refused access to a file in this installation. Close programs using it and check the folder's permissions, then retry." + unchanged };
            return new RecoveryInfo { Title = download ? "Download failed" : "Operation failed", Message = error.Message + unchanged };
        }

        /// <summary>The advice when the launcher application at appPath could not be started.</summary>
        public static RecoveryInfo LauncherStart(Exception error, string appPath) {
            var native = error as Win32Exception;
            string message = AntivirusErrors.Find(error) != null
                ? "Windows security or your antivirus blocked " + appPath + ". Restore it from quarantine or protection history and allow this installation folder."
                : error is FileNotFoundException || native != null && native.NativeErrorCode == 2
                    ? "Launcher application files are missing: " + appPath + ". Extract the complete launcher ZIP into this folder."
                    : error.Message;
            return new RecoveryInfo { Title = "The launcher could not open", Message = message + " Then retry, or view the logs.", RetryLabel = "Retry launch" };
        }
    }
}
