/*
 * Runs the launcher's long operations: starting and watching the game, and dispatching named
 * actions (a release is installed by DownloadGame in LauncherWindow.Download.cs). Play checks its
 * preconditions and calls LaunchGame, which starts the process with log files and a session
 * record, then awaits MonitorGame until the game exits. The flags busy, updateStop, pendingCrash
 * and diagnosticsReady are shared between these methods and Refresh, so one operation runs at a
 * time and the maintenance view can open once it ends.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace TimeSplitters.Launcher {
    public sealed partial class LauncherWindow
    {
        private async Task Play()
        {
            if(this.busy) return;
            this.busy = true;
            this.Refresh();
            try
            {
                // Any failed precondition, or any launch exception, ends in Fail, and the finally
                // block still clears busy.
                Core.Require(this.validData && this.gameInstalled, "Install the release and import the supported US Xbox data first.");
                Core.Require(!Core.GameRunning(this.root), "The game is already running.");
                await this.LaunchGame(null);
            }
            catch(Exception exception) { this.Fail(exception); }
            finally
            {
                this.busy = false;
                this.Refresh();
                // pendingCrash is set by LaunchGame; the maintenance view opens only after busy is
                // cleared and Refresh has run.
                if(this.pendingCrash) { this.pendingCrash = false; this.ShowMaintenance(true); }
            }
        }

        private async Task MonitorGame(Process process, string previousReport)
        {
            bool gameWindowShown = false;
            // The build hash is read before the game starts and later given to FinishGameSession
            // with the exit code.
            string observedBuild = Core.GameBuildHash(this.root);
            bool minimized = false;
            WindowState returnState = this.Window.WindowState;
            string seenReport = previousReport;
            Stopwatch watch = Stopwatch.StartNew();
            long nextReportCheck = 0;
            this.gameMonitoring = true;
            try
            {
                this.Refresh();
                this.SetStatus("Starting game…");
                // The launcher is minimized only if the game is still alive, and it stays in the
                // taskbar; minimized records whether the finally block must restore it.
                if(!process.HasExited) { this.Window.ShowInTaskbar = true; this.Window.WindowState = WindowState.Minimized; minimized = true; }
                while(!process.HasExited)
                {
                    if(!gameWindowShown && GameWindowReady(this.root)) { gameWindowShown = true; this.SetStatus("Game running."); }
                    // The loop wakes every 200 ms, but crash reports are polled at most every
                    // 2,000 ms, using the stopwatch deadline.
                    if(watch.ElapsedMilliseconds >= nextReportCheck)
                    {
                        nextReportCheck = watch.ElapsedMilliseconds + 2000;
                        string latest = CrashReports.Latest(this.root);
                        // Only a new report that is a hang report brings the launcher forward; the
                        // game keeps running.
                        if(latest != null && latest != seenReport && CrashReports.IsHang(this.root, latest))
                        {
                            this.Window.WindowState = returnState;
                            this.Window.Activate();
                            this.diagnosticsReady = false;
                            this.ShowMaintenance(true);
                            this.SetStatus("The game may be frozen. Hang report saved; the game is still running.");
                        }
                        // Remembering the newest report means each hang report is shown once, not
                        // on every poll.
                        if(latest != null) seenReport = latest;
                    }
                    await Task.Delay(200);
                }
                // After HasExited turns true, the blocking WaitForExit runs off the UI thread
                // before ExitCode is read.
                await Task.Run(() => process.WaitForExit());
            }
            finally { this.gameMonitoring = false; this.Refresh(); if(minimized) { this.Window.WindowState = returnState; this.Window.Activate(); } }
            // This sits outside the finally block, so the session is finished only when monitoring
            // ended without an exception.
            await Task.Run(() => Core.FinishGameSession(this.root, observedBuild, gameWindowShown, process.ExitCode));
        }

        private async Task LaunchGame(string crashTestMode)
        {
            using(Process process = new Process())
            {
                // A failed recovery of earlier sessions is only logged, so it never blocks a
                // launch.
                try { GameSessions.Recover(this.root); }
                catch(Exception exception) { Program.Log(this.root, "Session recovery deferred: " + exception.GetType().Name); }
                // Recorded before the start, so any later report with a different name belongs to
                // this run.
                string previousReport = CrashReports.Latest(this.root);
                process.StartInfo = GameSettings.StartInfo(this.root);
                // Only the six listed modes are accepted; the two hang modes map to
                // --tsfp-hang-test values and every other mode is passed as
                // --tsfp-crash-test=<mode>.
                if(crashTestMode != null) { Core.Require(crashTestMode == "main" || crashTestMode == "worker" || crashTestMode == "normal" || crashTestMode == "handled" || crashTestMode == "hang-recover" || crashTestMode == "hang-unarmed", "Unknown crash test mode."); process.StartInfo.Arguments = crashTestMode == "hang-recover" ? "--tsfp-hang-test=recover" : crashTestMode == "hang-unarmed" ? "--tsfp-hang-test=unarmed" : "--tsfp-crash-test=" + crashTestMode; }
                string logs = Core.PathIn(this.root, "Logs");
                Directory.CreateDirectory(logs);
                // A millisecond timestamp gives the .out and .err files and the session one shared
                // name for each attempt.
                string attempt = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                string errorLog = Path.Combine(logs, attempt + ".err");
                process.StartInfo.EnvironmentVariables["RECOMP_LOG_FILE"] = errorLog;
                // A buffer size of 1 sends writes almost straight to disk; the error log also
                // allows read-write sharing, because its path is passed to the game in
                // RECOMP_LOG_FILE.
                using(FileStream output = new FileStream(Path.Combine(logs, attempt + ".out"), FileMode.Create, FileAccess.Write, FileShare.Read, 1))
                using(FileStream errorOutput = new FileStream(errorLog, FileMode.Create, FileAccess.Write, FileShare.ReadWrite, 1))
                {
                    string session = null;
                    try { session = GameSessions.Begin(this.root, attempt); }
                    catch(Exception exception) { Program.Log(this.root, "Session tracking unavailable: " + exception.GetType().Name); }
                    // An empty string is passed when session tracking failed, so the variable is
                    // always set.
                    process.StartInfo.EnvironmentVariables["TSFP_CAPTURE_SESSION"] = session ?? "";
                    try { process.Start(); }
                    catch
                    {
                        // If the process never started, the session begun above is cancelled
                        // before the original exception is rethrown.
                        try { if(session != null) GameSessions.CancelLaunch(this.root, session); }
                        catch(Exception exception) { Program.Log(this.root, "Session launch cancellation: " + exception.GetType().Name); }
                        throw;
                    }
                    try { if(session != null) GameSessions.Started(this.root, session, process); }
                    catch(Exception exception) { Program.Log(this.root, "Session process identity unavailable: " + exception.GetType().Name); }
                    try
                    {
                        // Both pipes are read from the start so they are drained while the game
                        // runs; the copies are awaited only after monitoring ends.
                        Task copyingOutput = process.StandardOutput.BaseStream.CopyToAsync(output);
                        Task copyingErrors = process.StandardError.BaseStream.CopyToAsync(errorOutput);
                        await this.MonitorGame(process, previousReport);
                        await Task.WhenAll(copyingOutput, copyingErrors);
                        errorOutput.Flush();
                    }
                    finally
                    {
                        // The session is completed only if the process has really exited;
                        // otherwise completion is left for later recovery.
                        try { if(session != null && process.HasExited) GameSessions.Complete(this.root, session, process); }
                        catch(Exception exception) { Program.Log(this.root, "Session completion deferred: " + exception.GetType().Name); }
                    }
                }
                string latestReport = CrashReports.Latest(this.root);
                // A new crash report or a nonzero exit code sets pendingCrash, so Play opens the
                // maintenance view once it has finished.
                this.pendingCrash = latestReport != null && latestReport != previousReport || process.ExitCode != 0;
                this.diagnosticsReady = false;
                // A new report picks the message by kind: unexpected exit, then hang, then crash.
                // With no new report, exit code 0 gives "Game closed." and any other code points
                // to the logs.
                this.SetStatus(latestReport != null && latestReport != previousReport ? CrashReports.IsUnexpectedExit(this.root, latestReport) ? "The game closed unexpectedly. No crash dump was captured; session report saved - see Diagnostics." : CrashReports.IsHang(this.root, latestReport) ? "Game closed. Hang report saved - see Diagnostics." : "The game closed unexpectedly. Crash report saved - see Diagnostics." : process.ExitCode == 0 ? "Game closed." : "The game closed unexpectedly. No crash report is available - see Diagnostics and logs.");
            }
        }

        private async Task RunAction(string action)
        {
            // Actions are dropped, not queued, while another operation or the appearance work is
            // running.
            if(this.busy || this.checking || this.AppearanceRunning) return;
            if(action == "install")
            {
                // "install" installs only when the update button is enabled; otherwise it runs a
                // check, and "folder" imports from a folder, unlike "iso".
                if(this.Button("UpdateButton").IsEnabled) await this.RetryDownload();
                else await this.Check();
            }
            else if(action == "iso" || action == "folder") await this.Import(action == "folder");
            else if(action == "play") await this.Play();
        }
    }
}
