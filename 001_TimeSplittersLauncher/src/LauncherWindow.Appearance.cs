/*
 * Supplies the launcher window's side of the appearance layer and a few update and session steps:
 * it reports release-check failures, hands a release change off to a helper process, detects the
 * game's window, and recovers a crashed session. The Appearance members give LauncherAppearance
 * read access to the window's flags and pages and let it navigate and switch channels.
 * AppearanceCommand and AppearancePlayCurrent pick one primary action from the same busy, offline
 * and transfer state. Link openers do nothing in preview mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Effects;

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        /// <summary>
        /// Does nothing once the window is closed or its lifetime cancelled. Automatic checks only
        /// log the exception's type name. Manual checks replace the release text and offer Check
        /// again through the recovery panel.
        /// </summary>
        private void ReleaseCheckFailed(Exception error, bool automatic)
        {
            if (closed || lifetime.IsCancellationRequested) return;
            // Going offline stops AppearanceOffersUpdate and can make Play the primary command.
            AppearanceOffline = true;
            if (automatic)
            {
                Program.Log(root, "Automatic release check deferred: " + error.GetType().Name);
                return;
            }
            // A cancellation is reported as a timeout, without the general Fail path.
            if (error is OperationCanceledException)
            {
                Text("ReleaseTitle", "Release check timed out.");
                Text("ReleaseDescription", "Your installed game is available offline. Check again when connected.");
                ShowRecovery(new TimeoutException("Release check timed out."), Check, false);
            }
            else
            {
                Text("ReleaseTitle", "Update check failed.");
                Text("ReleaseDescription", "Your installed game is available offline. Try checking again later.");
                Fail(error);
                ShowRecovery(error, Check, false);
            }
        }

        /// <summary>
        /// Copies the running launcher assembly to .launcher/update-helper.exe and starts it. The
        /// arguments are --rollback or --apply, the quoted root and this process's id. The window
        /// is then closed. The running-game check comes first, so nothing is copied while the game
        /// runs.
        /// </summary>
        private void HandOff(bool rollback)
        {
            Core.Require(!Core.GameRunning(), "Close the game before changing the installed release.");
            var helper = Core.PathIn(root, ".launcher/update-helper.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(helper));
            AntivirusErrors.Copy(System.Reflection.Assembly.GetExecutingAssembly().Location, helper, true);
            var start = new ProcessStartInfo(helper, (rollback ? "--rollback " : "--apply ") + Quote(root) + " " + Process.GetCurrentProcess().Id) { UseShellExecute = true, WorkingDirectory=root };
            AntivirusErrors.Start(start);
            handingOff = true;
            Window.Close();
        }

        public static string Quote(string value) { return SelfUpdate.Quote(value); }

        /// <summary>
        /// True when any process named futureperfect_recomp is alive, has a main window and runs
        /// this installation's Bin executable (path compared case-insensitively). Games from other
        /// installations do not count. A process that exits or denies access while being read is
        /// skipped, and each process object is disposed.
        /// </summary>
        internal static bool GameWindowReady(string root)
        {
            var expected = Core.PathIn(root, "Bin/futureperfect_recomp.exe");
            var ready = false;
            foreach (var process in Process.GetProcessesByName("futureperfect_recomp"))
            {
                using (process)
                {
                    try
                    {
                        if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero && string.Equals(process.MainModule.FileName, expected, StringComparison.OrdinalIgnoreCase)) ready = true;
                    }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
            }
            return ready;
        }

        /// <summary>
        /// A null state means there is nothing to recover. Otherwise the Diagnostics tab opens with
        /// diagnosticsReady cleared, and the status says whether a crash dump exists. Failures are
        /// logged by type name only.
        /// </summary>
        internal void RecoverGameSession()
        {
            try
            {
                var state=GameSessions.Recover(root);
                if (state==null) return;
                diagnosticsReady=false; ShowMaintenance(true);
                SetStatus(CrashReports.IsUnexpectedExit(root,state)?"The previous game session ended unexpectedly. No crash dump was captured; see Diagnostics.":"The previous game session ended unexpectedly. Crash report saved - see Diagnostics.");
            }
            catch (Exception error) { Program.Log(root,"Session recovery deferred: "+error.GetType().Name); }
        }

        internal GameChannelPickerPage AppearancePicker { get { return channelPicker; } }
        internal string AppearanceRoot { get { return root; } }
        internal SettingsPage AppearanceSettings { get { return settings; } }
        internal MaintenanceArea AppearanceMaintenance { get { return maintenanceArea; } }
        internal bool AppearanceGameInstalled { get { return gameInstalled; } }
        internal bool AppearanceDataReady { get { return validData; } }

        internal bool AppearanceBusy { get { return busy; } }
        internal bool AppearanceChecking { get { return checking; } }
        /// <summary>
        /// Counts both a monitored launch and any game process for this root.
        /// </summary>
        internal bool AppearanceRunning { get { return gameMonitoring || Core.GameRunning(root); } }
        internal void AppearanceRefreshPlayAvailability(bool running)
        {
            Button("PlayButton").IsEnabled = !busy && gameInstalled && validData && !running;
        }
        /// <summary>
        /// A transfer is in progress exactly while updateStop is set.
        /// </summary>
        internal bool AppearanceTransfer { get { return updateStop!=null; } }
        internal bool AppearanceOffersUpdate
        {
            // An update is offered only when idle and online, when the primary button is not
            // Retry, when the Update button is enabled, and when a newer release exists on the
            // selected branch.
            get { return !busy && !checking && !AppearanceOffline && AppearancePrimary != "RetryButton" && Button("UpdateButton").IsEnabled && GameUpdateActionPage.NewerOnCurrentBranch(available, installed, SelectedGameChannel); }
        }
        internal string AppearanceCommand
        {
            // Priority order: pause during a transfer, then an offered update, then Play when
            // offline with a playable install, else the primary button. For example, offline with
            // the game installed and valid data gives PlayButton even if Retry is primary.
            get { return updateStop != null ? "PauseDownloadButton" : AppearanceOffersUpdate ? "UpdateButton" : AppearanceOffline && gameInstalled && validData ? "PlayButton" : AppearancePrimary; }
        }
        internal async Task AppearancePlayCurrent()
        {
            // Pause cancels updateStop, an offered update retries the download, and every other
            // case calls Play.
            if(AppearanceCommand=="PauseDownloadButton") updateStop.Cancel(); else if(AppearanceOffersUpdate) await RetryDownload(); else await Play();
        }
        internal Button AppearanceButton { get { return Button(AppearanceCommand); } }
        internal Release AppearanceInstalled
        {
            get
            {
                // Falls back to "Unversioned" when a game is present without a version, and to
                // "Not installed" otherwise. The channel comes from the installation's record only
                // when a version exists.
                var tag=installed.Length>0?installed:(gameInstalled?"Unversioned":"Not installed");
                var channel=installed.Length>0?GameChannels.Installed(root):SelectedGameChannel;
                return new Release {Tag=tag,Channel=channel,ChannelName=GameChannels.Name(channel)};
            }
        }
        internal string AppearancePage
        {
            get
            {
                // The first visible host wins, in this order. The maintenance tab index maps 2 to
                // Console, 1 to Diagnostics and anything else to Repair. Without a maintenance
                // area, the result is Home.
                if(Find<ContentControl>("SettingsHost").Visibility==Visibility.Visible)return "Game settings";
                if(Find<ContentControl>("SavesHost").Visibility==Visibility.Visible)return "Saves";
                if(Find<ContentControl>("NewsHost").Visibility==Visibility.Visible)return "What's new";
                if(Find<ContentControl>("VersionsHost").Visibility==Visibility.Visible)return "Versions";
                if(Find<ContentControl>("MaintenanceHost").Visibility==Visibility.Visible&&maintenanceArea!=null)return maintenanceArea.Tabs.SelectedIndex==2?"Console":maintenanceArea.Tabs.SelectedIndex==1?"Diagnostics":"Repair";
                return "Home";
            }
        }
        internal bool AppearanceCanNavigate(string page)
        {
            // All three maintenance pages share RepairNav. Home, What's new and unknown names are
            // allowed when idle or while the game is monitored.
            if(page=="Game settings")return Button("SettingsNav").IsEnabled;
            if(page=="Saves")return Button("SavesNav").IsEnabled;
            if(page=="Versions")return Button("GameVersionsButton").IsEnabled;
            if(page=="Repair"||page=="Diagnostics"||page=="Console")return Button("RepairNav").IsEnabled;
            return !busy||gameMonitoring;
        }
        internal void AppearanceNavigate(string page)
        {
            if(!AppearanceCanNavigate(page)) { SetStatus("Finish the current operation before opening "+page+"."); return; }
            // Installation is an alias for Home. Any other unmatched name, such as Repair, opens
            // maintenance on its Repair tab.
            if(page=="Home"||page=="Installation") ShowHome(); else if(page=="Game settings") ShowSettings(-1); else if(page=="Saves") ShowSaves(); else if(page=="Versions") ShowVersions(); else if(page=="What's new") ShowNews(); else if(page=="Console") ShowConsole(); else ShowMaintenance(page=="Diagnostics");
        }
        internal async Task AppearanceActivate()
        {
            // With the dispatcher's context, the yield moves activation to a later dispatcher
            // turn.
            await Task.Yield();
            Window.Activate();
        }
        internal async Task AppearanceSwitch(Release target)
        {
            // A failed save of the channel preference is only logged, and the switch continues.
            // Without an installed game, the catalogue's release for that channel becomes
            // available and a check runs instead of a download.
            SetChannels(AppearanceCatalog,target.Channel);
            try { GameChannels.Save(root,SelectedGameChannel); } catch (Exception error) { Program.Log(root,"Channel preference skipped: "+error.GetType().Name); }
            if (!gameInstalled)
            {
                available = GameChannels.Select(AppearanceCatalog,target.Channel);
                await Check();
            }
            else await DownloadGame(target, true);
        }

        internal Task AppearanceCheck(bool automatic = false) { return Check(); }

        private void CleanupAfterGameStartup() { Core.CleanupGameAfterStartup(root); }

        private void SessionRecoveryCheck(object sender, EventArgs args)
        {
            // Recovery waits until no operation, check or game monitoring is active.
            if (!busy && !checking && !gameMonitoring) RecoverGameSession();
        }

        /// <summary>
        /// Preview mode opens no links.
        /// </summary>
        private void OpenReleaseLink(string url) { if (!previewMode) Open(url); }

        private void OpenSelectedVersion(object s, RoutedEventArgs e)
        {
            if (!previewMode && versionsPage.Selected != null) Open(versionsPage.Selected.Url);
        }

        private void OpenNewsLink(string url) { if (!previewMode) Open(url); }

        private void OpenSelectedNews(object s, RoutedEventArgs e)
        {
            if (!previewMode && newsPage.SelectedUrl != null) Open(newsPage.SelectedUrl);
        }

        /// <summary>
        /// The same text goes to the status line and the transfer details.
        /// </summary>
        private void ShowTransferMessage(string message)
        {
            SetStatus(message);
            Text("TransferDetails", message);
        }
    }
}
