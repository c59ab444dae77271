/*
 * Tests game session records and crash reports in a ScratchRoot installation. GameSessions.Begin
 * writes a record at .launcher/game-session.json; Recover turns a record whose launcher is gone
 * into a crash report, and CancelLaunch removes the record. Report builds crash report folders
 * under Logs/Crashes, which CrashReports.Latest, Summary and Export then read.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using TimeSplitters.Launcher;
using Xunit;

namespace TimeSplitters.Tests {
    public class SessionTests {
        const string Tag = "20240102-030405-678", Record = ".launcher/game-session.json";

        /// <summary>
        /// Writes report.json with the given kind, plus report.txt. capture.lock is added unless
        /// locked is false, and the tests treat a folder without it as still being written.
        /// </summary>
        static string Report(ScratchRoot t, string name, string kind, bool locked = true) {
            t.Put("Logs/Crashes/" + name + "/report.json", "{\"schema\":1,\"kind\":\"" + kind + "\",\"exception_code\":\"0xC0000005\",\"dump_saved\":true}");
            t.Put("Logs/Crashes/" + name + "/report.txt", "summary");
            if (locked) t.Put("Logs/Crashes/" + name + "/capture.lock", "");
            return name;
        }

        [Fact]
        public void ASessionLeftByACrashIsReportedOnce() {
            using (var t = new ScratchRoot()) {
                t.Put("Logs/" + Tag + ".err", "last words");
                // Begin returns the session ID that Recover later writes into the report; a second
                // Begin is refused while the record exists.
                string id = GameSessions.Begin(t.Root, Tag);
                Assert.Contains("still needs recovery", Assert.ThrowsAny<Exception>(() => GameSessions.Begin(t.Root, Tag)).Message);
                Assert.Null(GameSessions.Recover(t.Root)); // its launcher (this process) still runs
                // The launcher that began the session has gone: its recorded start no longer matches.
                var data = Json.Object(t.Text(Record)); data["launcher_started_ticks"] = "1";
                t.Put(Record, Json.Encode(data));
                string name = GameSessions.Recover(t.Root);
                Assert.NotNull(name);
                Assert.Equal(name, CrashReports.Latest(t.Root));
                // The game's .err log for the tag is copied into the report as game-log-tail.txt.
                Assert.Equal("last words", t.Text("Logs/Crashes/" + name + "/game-log-tail.txt"));
                Assert.Equal(id, Json.String(Json.Object(t.Text("Logs/Crashes/" + name + "/report.json")), "session_id"));
                Assert.Contains("Type: Unexpected exit", CrashReports.Summary(t.Root));
                // The record was consumed by the first recovery, so a second Recover finds nothing
                // and Begin succeeds again.
                Assert.Null(GameSessions.Recover(t.Root));
                GameSessions.Begin(t.Root, Tag);
            }
        }

        [Fact]
        public void SessionRecordRules() {
            using (var t = new ScratchRoot()) {
                // "latest" is refused as a log ID, while the Tag form is accepted.
                Assert.Contains("Invalid session log ID", Assert.ThrowsAny<Exception>(() => GameSessions.Begin(t.Root, "latest")).Message);
                // Cancelling with the ID from Begin removes the record, so Recover has nothing to
                // report.
                GameSessions.CancelLaunch(t.Root, GameSessions.Begin(t.Root, Tag));
                Assert.Null(GameSessions.Recover(t.Root));
                GameSessions.Begin(t.Root, Tag);
                // An unknown state makes Recover throw, and the record stays byte-for-byte the
                // same.
                var data = Json.Object(t.Text(Record)); data["state"] = "paused";
                string text = Json.Encode(data);
                t.Put(Record, text);
                Assert.Contains("file retained", Assert.ThrowsAny<Exception>(() => GameSessions.Recover(t.Root)).Message);
                Assert.Equal(text, t.Text(Record));
            }
        }

        [Fact]
        public void LatestCompletedReportIsSummarisedAndExported() {
            using (var t = new ScratchRoot()) {
                Assert.Equal("No completed crash report found.", CrashReports.Summary(t.Root));
                // This is the only report that is both locked and of kind unhandled_exception, so
                // Latest must choose it over the later two.
                string name = Report(t, "crash-20240101-000000000-0000000001-100000", "unhandled_exception");
                t.Put("Logs/Crashes/" + name + "/crash.dmp", "dump");
                t.Put("Logs/Crashes/" + name + "/private.txt", "not exported");
                Report(t, "crash-20240102-000000000-0000000001-100000", "unhandled_exception", false); // still being written
                Report(t, "crash-20240103-000000000-0000000001-100000", "other");
                Assert.Equal(name, CrashReports.Latest(t.Root));
                string summary = CrashReports.Summary(t.Root);
                // Summary puts the report name on the first line, then one line per field, joined
                // with "\n".
                Assert.StartsWith(name + "\nException: 0xC0000005\nMinidump: saved\nExecutable SHA-256: unavailable", summary);
                string zip = t["export.zip"];
                // The archive holds only crash.dmp, report.json and report.txt, so private.txt is
                // left out.
                CrashReports.Export(t.Root, name, zip);
                using (var archive = ZipFile.OpenRead(zip))
                    Assert.Equal(new[] { "crash.dmp", "report.json", "report.txt" }, archive.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray());
            }
        }

        [Theory]
        [InlineData("crash-20240103-000000000-0000000001-100000", 10, "Refresh diagnostics")]
        [InlineData("crash-20240101-000000000-0000000001-100000", 9000, "exceeds its size limit")]
        public void ExportRefusesOtherOrOversizedReports(string name, int textSize, string message) {
            using (var t = new ScratchRoot()) {
                Report(t, "crash-20240101-000000000-0000000001-100000", "unhandled_exception");
                t.Put("Logs/Crashes/crash-20240101-000000000-0000000001-100000/report.txt", new string('x', textSize));
                Report(t, "crash-20240103-000000000-0000000001-100000", "other");
                Directory.CreateDirectory(t["out"]);
                Assert.Contains(message, Assert.ThrowsAny<Exception>(() => CrashReports.Export(t.Root, name, t["out/export.zip"])).Message);
                // The output folder stays empty, so a refused export leaves no partial archive.
                Assert.Empty(Directory.GetFileSystemEntries(t["out"]));
            }
        }
    }
}
