/*
 * Recognises the errors Windows gives when antivirus software blocks or quarantines a file
 * (ERROR_VIRUS_INFECTED and ERROR_VIRUS_DELETED), and wraps file copies, file work and process
 * starts so that such an error names the file it hit.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace TimeSplitters.Launcher {
    public static class AntivirusErrors {
        const int VirusInfected = 225, VirusDeleted = 226;

        static bool Blocked(Exception error) {
            int code = error is Win32Exception ? ((Win32Exception)error).NativeErrorCode : error.HResult & 0xFFFF;
            return (error is Win32Exception || error is IOException || error is UnauthorizedAccessException) && (code == VirusInfected || code == VirusDeleted);
        }

        /// <summary>
        /// Returns the antivirus error inside this one, searching inner and aggregated exceptions,
        /// or null when no antivirus block caused it.
        /// </summary>
        public static Exception Find(Exception error) {
            if (error == null) return null;
            if (Blocked(error)) return error;
            var aggregate = error as AggregateException;
            if (aggregate != null) foreach (Exception inner in aggregate.InnerExceptions) { Exception found = Find(inner); if (found != null) return found; }
            return Find(error.InnerException);
        }

        /// <summary>Runs file work on path; an antivirus block comes back naming that path.</summary>
        public static void At(string path, Action action) {
            try { action(); }
            catch (Exception error) when (Blocked(error)) {
                throw new IOException("Windows security blocked or removed " + path + ".", error);
            }
        }

        public static void Copy(string source, string destination, bool overwrite) {
            At(destination, () => File.Copy(source, destination, overwrite));
        }

        public static Process Start(ProcessStartInfo info) {
            try { return Process.Start(info); }
            catch (Win32Exception error) when (Blocked(error)) {
                throw new IOException("Windows security blocked " + info.FileName + ".", error);
            }
        }
    }
}
