using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        async Task DownloadGame(Release release, bool specific)
        {
            if (busy || checking || release == null || !specific && !CanUpdate()) return;
            if (previewMode) { SetStatus("Preview only. No download was started."); return; }
            if (!specific && gameInstalled && release.Channel != GameChannels.Installed(root)
                && MessageBox.Show(Window, "Switch to " + release.ChannelName + " (" + release.Tag + ")?\n\nThis can install an older game version. Saves and settings are preserved, but compatibility can vary. Back up saves before testing.",
                    "Switch game channel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            if (Core.GameRunning()) { SetStatus("Close the game before installing a release."); return; }
            ClearRecovery();
            busy = true;
            CancellationTokenSource cancel = null;
            try
            {
                updateStop = cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                Refresh();
                ShowUpdateState(UpdatePresentationState.Downloading);
                Button("PauseDownloadButton").Visibility = Visibility.Visible; Find<StackPanel>("UpdateChannelSection").Visibility = Visibility.Collapsed; Find<TextBlock>("TransferDetails").Visibility = Visibility.Visible; Text("ReleaseTitle", "Downloading " + release.Tag); Text("ReleaseDescription", "Matching saved downloads resume automatically. Installed files stay unchanged until verification completes.");
                try
                {
                    Core.CheckSpace(root, release.Size * 4L + 256L * 1024L * 1024L);
                    Core.DiscardGameStaging(root);
                    var pending = Core.PathIn(root, ".launcher/pending"); Directory.CreateDirectory(pending);
                    var archive = Path.Combine(pending, "release.zip");
                    SetStatus("Downloading game update…");
                    var progress = new TransferProgress(value =>
                    {
                        if (!ReferenceEquals(updateStop, cancel)) return;
                        Bar.IsIndeterminate = value.Phase == "Verifying" || value.Phase == "Preparing";
                        Bar.Value = value.Percent; Text("TransferDetails", value.Summary);
                        ShowUpdateState(value.Phase == "Verifying" || value.Phase == "Preparing" || value.Phase == "Complete" ? UpdatePresentationState.Verifying : UpdatePresentationState.Downloading);
                        Find<System.Windows.Controls.ProgressBar>("UpdateProgress").Value = value.Percent;
                        Button("PauseDownloadButton").Content = value.Phase == "Verifying" || value.Phase == "Preparing" || value.Phase == "Complete" ? "Cancel preparation" : "Pause download";
                    });
                    await client.Download(release, archive, progress, cancel.Token, Core.PathIn(root, ".launcher/downloads/game"));
                    Bar.IsIndeterminate = true; Button("PauseDownloadButton").Content = "Cancel preparation"; ShowUpdateState(UpdatePresentationState.Verifying); Text("ReleaseTitle", "Preparing " + release.Tag); Text("ReleaseDescription", "Verifying and preparing release files before installation."); SetStatus("Verifying and preparing the release…");
                    var changes = await Task.Run(() => Core.Unpack(archive, Path.Combine(pending, "payload"), release.Tag, cancel.Token), cancel.Token);
                    cancel.Token.ThrowIfCancellationRequested();
                    GameChannels.Save(root, release.Channel);
                    Core.Write(Path.Combine(pending, "release.json"), Json.Encode(new { version = release.Tag, specific }));
                    File.Delete(archive); DownloadTransfer.Forget(Core.PathIn(root, ".launcher/downloads/game"));
                    Program.Log(root, "Prepared " + release.Tag + "; handing off to updater.");
                    HandOff();
                }
                catch (Exception e)
                {
                    if (!(e is OperationCanceledException)) Fail(e);
                    ShowRecovery(e, () => DownloadGame(release, specific), true);
                    try { Core.DiscardGameStaging(root); }
                    catch (Exception discardError) { Program.Log(root, "Update staging retained: " + discardError.GetType().Name); }
                }
                finally
                {
                    updateStop = null;
                    if (!handingOff) { busy = false; Bar.IsIndeterminate = false; Bar.Value = 0; Button("PauseDownloadButton").Visibility = Visibility.Collapsed; Refresh(); if (closeAfterTransfer) Window.Close(); }
                }
            }
            finally { if (cancel != null) cancel.Dispose(); }
        }

        async Task Launch()
        {
            if (busy) return; busy = true; Refresh();
            try { Core.Require(validData && gameInstalled, "Install the release and import the supported US Xbox data first."); Core.Require(!Core.GameRunning(), "The game is already running."); await LaunchGame(null); }
            catch (Exception e) { Fail(e); }
            finally { busy = false; Refresh(); if (pendingCrash) { pendingCrash = false; ShowMaintenance(true); } }
        }
        async Task MonitorGame(Process process, string previousReport)
        {
            bool minimized = false, gameWindowShown = false; string observedBuild = Core.GameBuildHash(root), latest;
            WindowState previousState = Window.WindowState;
            var stopwatch = Stopwatch.StartNew(); long nextHangCheck = 0;
            gameMonitoring = true;
            try
            {
                SetStatus("Starting game…");
                if (!process.HasExited)
                {
                    Window.ShowInTaskbar = true;
                    Window.WindowState = WindowState.Minimized; minimized = true;
                }
                while (!process.HasExited)
                {
                    if (!gameWindowShown && GameWindowReady(root))
                    {
                        gameWindowShown = true;
                        SetStatus("Game running.");
                    }
                    if (stopwatch.ElapsedMilliseconds >= nextHangCheck)
                    {
                        nextHangCheck = stopwatch.ElapsedMilliseconds + 2000;
                        latest = CrashReports.Latest(root);
                        if (latest != null && latest != previousReport && CrashReports.IsHang(root, latest))
                        {
                            Window.WindowState = previousState;
                            Window.Activate();
                            diagnosticsReady = false;
                            ShowMaintenance(true);
                            SetStatus("The game may be frozen. Hang report saved; the game is still running.");
                        }
                        if (latest != null) previousReport = latest;
                    }
                    await Task.Delay(200);
                }
                await Task.Run(() => process.WaitForExit());
            }
            finally
            {
                gameMonitoring = false;
                if (minimized) { Window.WindowState = previousState; Window.Activate(); }
            }
            await Task.Run(() => Core.FinishGameSession(root, observedBuild, gameWindowShown, process.ExitCode));
        }

        async Task LaunchGame(string crashTestMode)
        {
            using (var process = new Process())
            {
            try { GameSessions.Recover(root); } catch (Exception e) { Program.Log(root, "Session recovery deferred: " + e.GetType().Name); }
            string before = CrashReports.Latest(root);
            process.StartInfo = GameSettings.StartInfo(root);
            if (crashTestMode != null)
            {
                Core.Require(crashTestMode == "main" || crashTestMode == "worker" || crashTestMode == "normal" || crashTestMode == "handled" ||
                    crashTestMode == "hang-recover" || crashTestMode == "hang-unarmed",
                    "Unknown crash test mode.");
                process.StartInfo.Arguments = crashTestMode == "hang-recover" ? "--tsfp-hang-test=recover" :
                    crashTestMode == "hang-unarmed" ? "--tsfp-hang-test=unarmed" : "--tsfp-crash-test=" + crashTestMode;
            }
            var logs = Core.PathIn(root, "Logs"); Directory.CreateDirectory(logs);
            string gameRunId = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            var errorLogPath = Path.Combine(logs, gameRunId + ".err");
            process.StartInfo.EnvironmentVariables["RECOMP_LOG_FILE"] = errorLogPath;
            var outputLog = File.Create(Path.Combine(logs, gameRunId + ".out"));
            using (outputLog)
            using (var diagnosticLog = new FileStream(errorLogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                string sessionId = null;
                try { sessionId = GameSessions.Begin(root, gameRunId); }
                catch (Exception e) { Program.Log(root, "Session tracking unavailable: " + e.GetType().Name); }
                process.StartInfo.EnvironmentVariables["TSFP_CAPTURE_SESSION"] = sessionId ?? "";
                try { process.Start(); }
                catch { try { if (sessionId != null) GameSessions.CancelLaunch(root, sessionId); } catch (Exception e) { Program.Log(root, "Session launch cancellation: " + e.GetType().Name); } throw; }
                try { if (sessionId != null) GameSessions.Started(root, sessionId, process); }
                catch (Exception e) { Program.Log(root, "Session process identity unavailable: " + e.GetType().Name); }
                try {
                Task standardOutput = process.StandardOutput.BaseStream.CopyToAsync(outputLog);
                Task standardError = process.StandardError.BaseStream.CopyToAsync(diagnosticLog);
                await MonitorGame(process, before);
                await Task.WhenAll(standardOutput, standardError);
                diagnosticLog.Flush();
                } finally { try { if (sessionId != null && process.HasExited) GameSessions.Complete(root, sessionId, process); } catch (Exception e) { Program.Log(root, "Session completion deferred: " + e.GetType().Name); } }
            }
            string latest = CrashReports.Latest(root);
            pendingCrash = latest != null && latest != before || process.ExitCode != 0;
            diagnosticsReady = false;
            SetStatus(latest != null && latest != before ? CrashReports.IsUnexpectedExit(root, latest) ? "The game closed unexpectedly. No crash dump was captured; session report saved - see Diagnostics."
                : CrashReports.IsHang(root, latest) ? "Game closed. Hang report saved - see Diagnostics." : "The game closed unexpectedly. Crash report saved - see Diagnostics."
                : process.ExitCode == 0 ? "Game closed." : "The game closed unexpectedly. No crash report is available - see Diagnostics and logs.");
            }
        }
    }
}
