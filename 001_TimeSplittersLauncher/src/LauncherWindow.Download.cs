/*
 * Downloads a chosen game release, unpacks it into a pending folder and hands it to the updater,
 * and also offers a launch path. DownloadGame holds busy for the whole transfer and puts its
 * linked cancellation source in updateStop so the pause command can stop it. Progress reports
 * update the window until the source changes. On success, release.json is written and control
 * passes to HandOff; on failure or cancellation the staging is discarded and a retry is offered.
 */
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
            // A specific release skips the CanUpdate check, and any blocked request returns
            // without a message.
            if (busy || checking || release == null || !specific && !CanUpdate()) return;
            if (previewMode) { SetStatus("Preview only. No download was started."); return; }
            // Only a non-specific update to a different channel than the installed one asks first,
            // and the dialog defaults to No.
            if (!specific && gameInstalled && release.Channel != GameChannels.Installed(root)
                && MessageBox.Show(Window, "Switch to " + release.ChannelName + " (" + release.Tag + ")?\n\nThis can install an older game version. Saves and settings are preserved, but compatibility can vary. Back up saves before testing.",
                    "Switch game channel", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            if (Core.GameRunning()) { SetStatus("Close the game before installing a release."); return; }
            ClearRecovery();
            busy = true;
            // The outer finally disposes the source only after the inner finally has cleared
            // updateStop.
            CancellationTokenSource cancel = null;
            try
            {
                // Linking to lifetime makes closing the window cancel the transfer too.
                updateStop = cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                Refresh();
                ShowUpdateState(UpdatePresentationState.Downloading);
                Button("PauseDownloadButton").Visibility = Visibility.Visible; Find<StackPanel>("UpdateChannelSection").Visibility = Visibility.Collapsed; Find<TextBlock>("TransferDetails").Visibility = Visibility.Visible; Text("ReleaseTitle", "Downloading " + release.Tag); Text("ReleaseDescription", "Matching saved downloads resume automatically. Installed files stay unchanged until verification completes.");
                try
                {
                    // For example, a 1 GiB release needs 4 GiB plus 256 MiB free before anything
                    // is touched.
                    Core.CheckSpace(root, release.Size * 4L + 256L * 1024L * 1024L);
                    Core.DiscardGameStaging(root);
                    var pending = Core.PathIn(root, ".launcher/pending"); Directory.CreateDirectory(pending);
                    var archive = Path.Combine(pending, "release.zip");
                    SetStatus("Downloading game update…");
                    var progress = new TransferProgress(value =>
                    {
                        // Reports that arrive after updateStop is cleared or replaced are ignored,
                        // so a finished attempt cannot redraw the bar.
                        if (!ReferenceEquals(updateStop, cancel)) return;
                        Bar.IsIndeterminate = value.Phase == "Verifying" || value.Phase == "Preparing";
                        Bar.Value = value.Percent; Text("TransferDetails", value.Summary);
                        ShowUpdateState(value.Phase == "Verifying" || value.Phase == "Preparing" || value.Phase == "Complete" ? UpdatePresentationState.Verifying : UpdatePresentationState.Downloading);
                        Find<ProgressBar>("UpdateProgress").Value = value.Percent;
                        Button("PauseDownloadButton").Content = value.Phase == "Verifying" || value.Phase == "Preparing" || value.Phase == "Complete" ? "Cancel preparation" : "Pause download";
                    });
                    await client.Download(release, archive, progress, cancel.Token, Core.PathIn(root, ".launcher/downloads/game"));
                    Bar.IsIndeterminate = true; Button("PauseDownloadButton").Content = "Cancel preparation"; ShowUpdateState(UpdatePresentationState.Verifying); Text("ReleaseTitle", "Preparing " + release.Tag); Text("ReleaseDescription", "Verifying and preparing release files before installation."); SetStatus("Verifying and preparing the release…");
                    // Unpacking runs off the UI thread. The token is checked again afterwards, so
                    // a late cancel stops before the channel is saved.
                    var changes = await Task.Run(() => Core.Unpack(archive, Path.Combine(pending, "payload"), release.Tag, cancel.Token), cancel.Token);
                    cancel.Token.ThrowIfCancellationRequested();
                    // The channel is recorded only once the payload has been prepared.
                    GameChannels.Save(root, release.Channel);
                    Core.Write(Path.Combine(pending, "release.json"), Json.Encode(new { version = release.Tag, game_only = specific }));
                    File.Delete(archive); DownloadTransfer.Forget(Core.PathIn(root, ".launcher/downloads/game"));
                    Program.Log(root, "Prepared " + release.Tag + "; handing off to updater.");
                    // With handingOff set, the finally block below leaves busy set and the window
                    // as it is.
                    HandOff(false);
                }
                catch (Exception e)
                {
                    // A cancel, such as a pause, skips Fail but still offers a retry with the same
                    // release and flag.
                    if (!(e is OperationCanceledException)) Fail(e);
                    ShowRecovery(e, () => DownloadGame(release, specific), true);
                    // A failed cleanup is only logged, so the recovery shown above stays in place.
                    try { Core.DiscardGameStaging(root); }
                    catch (Exception discardError) { Program.Log(root, "Update staging retained: " + discardError.GetType().Name); }
                }
                finally
                {
                    updateStop = null;
                    // A close requested during the transfer happens only after the controls are
                    // reset.
                    if (!handingOff) { busy = false; Bar.IsIndeterminate = false; Bar.Value = 0; Button("PauseDownloadButton").Visibility = Visibility.Collapsed; Refresh(); if (closeAfterTransfer) Window.Close(); }
                }
            }
            finally { if (cancel != null) cancel.Dispose(); }
        }

        /// <summary>
        /// Takes the same steps as Play: preconditions, launch, then the maintenance view if
        /// pendingCrash was set.
        /// </summary>
        async Task Launch()
        {
            if (busy) return; busy = true; Refresh();
            // busy is cleared and Refresh runs before ShowMaintenance, whose busy check would
            // otherwise return at once.
            try { Core.Require(validData && gameInstalled, "Install the release and import the supported US Xbox data first."); Core.Require(!Core.GameRunning(), "The game is already running."); await LaunchGame(null); }
            catch (Exception e) { Fail(e); }
            finally { busy = false; Refresh(); if (pendingCrash) { pendingCrash = false; ShowMaintenance(true); } }
        }
    }
}
