/*
 * Runs the launcher's long operations: installing a release, starting and watching the game, and
 * dispatching named actions. Install downloads a release archive, has UpdateProgress check and
 * stage it, writes the pending release marker and passes control to the updater. Play checks its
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
        private async Task Install(Release release, bool specific)
        {
            // Because && binds tighter than ||, CanUpdate is consulted only when specific is
            // false, so a specific install skips that check.
            if(this.busy || this.checking || release == null || !specific && !this.CanUpdate()) return;
            if(this.previewMode) { this.SetStatus("Preview only. No download was started."); return; }
            // The prompt appears only for a non-specific install over an installed game whose
            // channel differs from the release's; No is the default button, and any answer other
            // than Yes aborts before anything is changed.
            if(!specific && this.gameInstalled && release.Channel != GameChannels.Installed(this.root) && MessageBox.Show(this.Window, "Switch to " + release.ChannelName + " (" + release.Tag + ")?\n\nThis can install an older game version. Saves and settings are preserved, but compatibility can vary. Back up saves before testing.", "Switch game channel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
            if(Core.GameRunning()) { this.SetStatus("Close the game before installing a release."); return; }
            this.ClearRecovery();
            this.busy = true;
            // The linked source is cancelled either by the window lifetime or through updateStop,
            // so a single token stops both the download and the preparation.
            using (CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(this.lifetime.Token))
            {
                this.updateStop = cancel;
                this.Refresh();
                this.ShowUpdateState(UpdatePresentationState.Downloading);
                this.Button("PauseDownloadButton").Visibility = Visibility.Visible;
                this.Find<StackPanel>("UpdateChannelSection").Visibility = Visibility.Collapsed;
                this.Find<TextBlock>("TransferDetails").Visibility = Visibility.Visible;
                this.Text("ReleaseTitle", "Downloading " + release.Tag);
                this.Text("ReleaseDescription", "Matching saved downloads resume automatically. Installed files stay unchanged until verification completes.");
                try {
                    // Asks for four times the release size plus 256 MiB of headroom; a 500 MiB
                    // release needs 2,000 + 256 = 2,256 MiB.
                    Core.CheckSpace(this.root, release.Size * 4L + 256L * 1024L * 1024L);
                    Core.DiscardGameStaging(this.root);
                    string pending = Core.PathIn(this.root, ".launcher/pending");
                    Directory.CreateDirectory(pending);
                    string archive = Path.Combine(pending, "release.zip");
                    this.SetStatus("Downloading game update…");
                    // The download can report progress away from the UI thread, so each value goes
                    // through Dispatcher.Invoke before WPF controls are touched.
                    TransferProgress progress = new TransferProgress(value => this.Window.Dispatcher.Invoke(() => this.ApplyTransferProgress("Downloading game update", value)));
                    // The download directory is passed separately from the archive path; after
                    // success the same directory is cleared with DownloadTransfer.Forget.
                    await this.client.Download(release, archive, progress, cancel.Token, Core.PathIn(this.root, ".launcher/downloads/game"));
                    this.Bar.IsIndeterminate = true;
                    this.Button("PauseDownloadButton").Content = "Cancel preparation";
                    this.ShowUpdateState(UpdatePresentationState.Verifying);
                    this.Text("ReleaseTitle", "Preparing " + release.Tag);
                    this.Text("ReleaseDescription", "Verifying and preparing release files before installation.");
                    this.SetStatus("Verifying and preparing the release…");
                    using(UpdateProgress preparation = new UpdateProgress(this.root, new Progress<string>(this.ShowPreparationStatus)))
                    {
                        // Plan runs on the thread pool to keep the window responsive. A specific
                        // install passes the running version and the tag without its leading 'v'
                        // ("v1.4" becomes "1.4"); otherwise there is no current version and
                        // release.Version is used.
                        await Task.Run(() => preparation.Plan(
                            archive,
                            pending,
                            specific ? Program.CurrentVersion : null,
                            specific ? release.Tag.TrimStart('v') : release.Version,
                            cancel.Token), cancel.Token);
                    }
                    // Plan may finish without noticing a late cancel, so the token is checked
                    // again before anything persistent is written.
                    cancel.Token.ThrowIfCancellationRequested();
                    // From here on the steps commit the install: save the channel, write the
                    // release.json marker, delete the archive, forget the resume data, then hand
                    // off.
                    GameChannels.Save(this.root, release.Channel, null);
                    Core.Write(Path.Combine(pending, "release.json"), Json.Encode(new { version = release.Tag, game_only = specific }));
                    File.Delete(archive);
                    DownloadTransfer.Forget(Core.PathIn(this.root, ".launcher/downloads/game"));
                    Program.Log(this.root, "Prepared " + release.Tag + "; handing off to updater.");
                    // On hand-off, handingOff stays set, so the finally block leaves busy set and
                    // the controls locked while the updater takes over.
                    this.HandOff(false);
                } catch(Exception exception) { if(!(exception is OperationCanceledException)) this.Fail(exception); this.ShowRecovery(exception, () => this.Install(release, specific), true); try { Core.DiscardGameStaging(this.root); } catch(Exception cleanup) { Program.Log(this.root, "Update staging retained: " + cleanup.GetType().Name); } }
                finally
                {
                    // Runs on every exit path; once updateStop is cleared, later pause or cancel
                    // requests no longer reach this token.
                    this.updateStop = null;
                    if(!this.handingOff)
                    {
                        this.busy = false;
                        this.Bar.IsIndeterminate = false;
                        this.Bar.Value = 0;
                        this.Button("PauseDownloadButton").Visibility = Visibility.Collapsed;
                        this.Refresh();
                        // A close requested during the transfer is carried out only here, after
                        // the UI has been reset.
                        if(this.closeAfterTransfer) this.Window.Close();
                    }
                }
            }
        }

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
                if(this.Button("UpdateButton").IsEnabled) await this.Update();
                else await this.Check();
            }
            else if(action == "iso" || action == "folder") await this.Import(action == "folder");
            else if(action == "play") await this.Play();
        }
    }
}
