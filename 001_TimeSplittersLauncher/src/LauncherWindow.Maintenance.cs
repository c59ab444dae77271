/*
 * Runs the launcher window's maintenance actions: repairing the launcher or the game, building
 * diagnostics and hang reports, checking GitHub for game releases, importing game data, and
 * retrying a download. Repair and diagnostics run through MaintenanceOperation, which supplies
 * their cancellation token. PrepareRepair stages files first, then starts a helper process or
 * calls HandOff. If it fails after staging but before any handoff, the staging is discarded. Check
 * and Import share the busy and checking flags and call Refresh so the window reflects them.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        async Task PrepareRepair(bool launcher, CancellationToken token)
        {
            // The game must not be running. This is checked here and again before the helper is
            // copied, because the game could be started during the download.
            Core.Require(!Core.GameRunning(), "Close the game before repairing files.");
            repairPage.Status("Finding the exact published release, then downloading and verifying its files…");
            // Captures the current operation's stop object. Progress callbacks update the page
            // only while maintenanceStop still refers to it, so an operation that has been
            // replaced or stopped cannot overwrite newer status.
            var operation = maintenanceStop;
            var progress = new TransferProgress(value =>
            {
                if (ReferenceEquals(maintenanceStop, operation))
                {
                    repairPage.Progress(value.Percent);
                    repairPage.Status(value.Summary);
                }
            });
            // Marks that staged repair files now exist. The catch block discards staging only when
            // this is true and no handoff has started.
            bool prepared = false;
            try
            {
                if (launcher)
                {
                    var release = await client.FindLauncher("1.8.4", token);
                    bool ready = await SelfUpdate.Prepare(root, release, client, progress, token, repair: true);
                    // A false result from Prepare ends the repair with the newer-launcher message,
                    // and nothing has been marked as staged yet.
                    Core.Require(ready, "A newer launcher is installed. Restart it before repairing.");
                    prepared = true;
                    // Cancellation is checked after staging so that a cancel during the download
                    // never starts the helper. Because prepared is already true, the catch block
                    // removes the staging.
                    token.ThrowIfCancellationRequested();
                    string helper = Core.PathIn(root, ".launcher/self-helper.exe");
                    Core.Require(!Core.GameRunning(), "Close the game before repairing files.");
                    // The staged launcher executable is copied to the helper path and started from
                    // there. It receives --apply-launcher, the quoted root and this process's ID.
                    AntivirusErrors.Copy(Core.PathIn(root, ".launcher/self-pending/payload/TimeSplitters Launcher.exe"), helper, overwrite: true);
                    var info = new ProcessStartInfo(helper, "--apply-launcher " + Quote(root) + " " + Process.GetCurrentProcess().Id)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = root
                    };
                    AntivirusErrors.Start(info);
                    // Set before the window closes so that the catch block leaves the staged files
                    // alone, since the helper now depends on them.
                    handingOff = true;
                    Window.Close();
                }
                else
                {
                    // Game repair needs an earlier verification result with a non-empty version,
                    // because that version selects what PrepareGameRepair stages.
                    Core.Require(gameVerification != null && gameVerification.Version.Length > 0, "Verify the game before repairing it.");
                    await InstallationMaintenance.PrepareGameRepair(root, gameVerification.Version, client, progress, token);
                    prepared = true;
                    token.ThrowIfCancellationRequested();
                    HandOff(false);
                }
            }
            catch
            {
                // Cleanup errors are swallowed so that the bare throw rethrows the original
                // exception with its stack intact.
                if (prepared && !handingOff)
                {
                    try { Core.DiscardRepairStaging(root, launcher); } catch { }
                }
                throw;
            }
        }
        async Task CollectDiagnostics(CancellationToken token)
        {
            diagnosticsPage.Status("Collecting system details…");
            // Graphics details are awaited first. The report is then built on the thread pool so
            // the window stays responsive.
            string graphics = await InstallationMaintenance.GraphicsWithTimeout(token);
            string report = await Task.Run(() => InstallationMaintenance.Report(root, gameVerification, launcherVerification, graphics), token);
            // Checked after the report is built so that a cancelled collection never replaces the
            // page's text.
            token.ThrowIfCancellationRequested();
            diagnosticsPage.Report.Text = report;
            diagnosticsReady = true;
            diagnosticsPage.Status("Report excludes raw logs, personal paths, saves and ISO information. Nothing is uploaded automatically.");
        }

        async Task CaptureHangReport()
        {
            // While the game is being monitored, a hang report is built directly from the
            // crash-health capture and summary instead of running the full diagnostics operation.
            if (gameMonitoring)
            {
                diagnosticsPage.Report.Text = "Game hang diagnostics\n\n" + CrashReports.CaptureHealth(root) + "\n\n" + CrashReports.Summary(root) +
                    "\n\nThe game is still running. You can wait for recovery or close it yourself. Nothing was uploaded.";
                diagnosticsPage.Status("Hang report available locally. Open or export it while the game remains running.");
                diagnosticsReady = true;
                return;
            }
            await MaintenanceOperation(diagnosticsPage, CollectDiagnostics, false);
        }

        async Task Repair(bool launcher)
        {
            await MaintenanceOperation(repairPage, token => PrepareRepair(launcher, token), true);
        }

        async Task Check()
        {
            // Ignores the request while another operation or check is in progress.
            if (busy || checking) return;
            ClearRecovery();
            // Clears the previous result and publishes a null notice before the network call, so a
            // stale release is not shown while checking.
            checking = true; available = null;
            GameUpdateNotice.Publish(root, null, SelectedGameChannel);
            Refresh();
            ShowUpdateState(UpdatePresentationState.Checking);
            Text("ReleaseTitle", "Checking for updates…"); Text("ReleaseDescription", "Looking for published " + GameChannels.Name(SelectedGameChannel) + " releases on GitHub."); SetStatus("Checking GitHub Releases…");
            using (var operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                // A stalled GitHub connection should not trap the launcher
                // behind a disabled window. The user can retry.
                operation.CancelAfter(TimeSpan.FromSeconds(25));
                try
                {
                    // The channel is captured before awaiting, so the result is applied to the
                    // channel that was selected when the check began, even if the selection
                    // changes meanwhile.
                    var channel = SelectedGameChannel;
                    Release[] catalog = await client.ReadGameCatalog(operation.Token);
                    SetChannels(catalog, channel);
                    // Null when the catalog holds no release for the channel, which leads to the
                    // Empty state.
                    available = GameChannels.Select(catalog, channel);
                    GameUpdateNotice.Publish(root, available, channel);
                    if (available == null) {
                        ShowUpdateState(UpdatePresentationState.Empty);
                        Text("ReleaseTitle", PreviewChannel ? "No compatible release yet." : "No stable release yet.");
                        Text("ReleaseDescription", PreviewChannel
                            ? "A verified package for this testing channel will appear here."
                            : "Stable excludes test builds. Choose Preview and a testing track to opt into testing.");
                        SetStatus(gameInstalled ? "Your installed game is available offline." : "No compatible published release was found for this channel.");
                    }
                    else {
                        bool update = CanUpdate();
                        ShowUpdateState(update ? UpdatePresentationState.Available : UpdatePresentationState.Ready);
                        Text("ReleaseTitle", update ? available.Tag + " is ready." : "You're on the latest release.");
                        // Size is shown in MiB with one decimal. For example, 52428800 bytes /
                        // 1048576 gives "50.0 MB".
                        Text("ReleaseDescription", update
                            ? "Published on GitHub · " + (available.Size / 1048576.0).ToString("0.0") + " MB\n" + (gameInstalled ? "Update available." : "Install the game runtime, then import your game data.")
                            : "The installed game is up to date. Check release notes for details.");
                        SetStatus(update ? "Release available. Select " + (gameInstalled ? "Update" : "Install") + " to download and verify." : "Ready.");
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the 25-second timeout is reported as a timeout with a
                    // retry option. Cancellation from lifetime, meaning the window is shutting
                    // down, is left silent.
                    if (!lifetime.IsCancellationRequested) {
                        Text("ReleaseTitle", "Release check timed out.");
                        Text("ReleaseDescription", "Your installed game is available offline. Check again when connected.");
                        ShowRecovery(new TimeoutException("Release check timed out."), Check, download: false);
                    }
                }
                catch (Exception error) { Text("ReleaseTitle", "Update check failed."); Text("ReleaseDescription", "Your installed game is available offline. Try checking again later."); Fail(error); ShowRecovery(error, Check, download: false); }
            }
            // Reached after success and after either caught failure, so the window is re-enabled.
            checking = false; Refresh();
        }

        async Task Import(bool folder)
        {
            // Returns before any dialog opens if another operation holds busy.
            if (busy) return;
            string source;
            if (folder)
            {
                using (var dialog = new System.Windows.Forms.FolderBrowserDialog {
                    Description = "Choose your extracted US Xbox game folder (default.xbe, pak, xmv)."
                })
                {
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    source = dialog.SelectedPath;
                }
            }
            else
            {
                var dialog = new OpenFileDialog { Title = "Locate your TimeSplitters: Future Perfect US Xbox ISO", Filter = "Xbox disc image (*.iso)|*.iso", CheckFileExists = true };
                // ShowDialog returns a nullable bool here, and only true continues. Both false and
                // null cancel the import.
                if (dialog.ShowDialog(Window) != true) return;
                source = dialog.FileName;
            }
            // busy is set only after a source has been chosen, so cancelling a dialog leaves the
            // window state untouched.
            busy = true;
            Refresh();
            Bar.IsIndeterminate = true;
            SetStatus("Validating and importing game data. This can take a few minutes…");
            try
            {
                // The import runs off the UI thread and writes into the Data folder under root,
                // from either the folder or the ISO.
                await Task.Run(() =>
                {
                    string data = Core.PathIn(root, "Data");
                    if (folder) TsfpImport.ImportFolder(source, data);
                    else TsfpImport.ImportIso(source, data);
                });
                SetStatus("Game data imported. Your ISO is no longer needed to play.");
                Program.Log(root, "Game data imported successfully.");
            }
            catch (Exception error) { Fail(error); }
            finally { busy = false; Bar.IsIndeterminate = false; Refresh(); }
        }

        async Task RetryDownload()
        {
            // Retries using the release found by the most recent Check. This can be null if that
            // check found nothing.
            await DownloadGame(available, false);
        }
    }
}
