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
        private void ReleaseCheckFailed(Exception error, bool automatic)
        {
            if (closed || lifetime.IsCancellationRequested) return;
            AppearanceOffline = true;
            if (automatic)
            {
                Program.Log(root, "Automatic release check deferred: " + error.GetType().Name);
                return;
            }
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

        private async Task Import(bool folder)
        {
            var path = LocalImport.Choose(folder, LocalImport.Include(available, root));
            if (path == null) return;
            if (LauncherUpdate.Pending(root))
            {
                var result = MessageBox.Show("A launcher update is ready. Apply it now? The launcher will close, update itself, then import the local file.", "Apply launcher update?", MessageBoxButton.OKCancel, MessageBoxImage.Information);
                if (result != MessageBoxResult.OK) return;
                HandOff(false);
                return;
            }
            if (!await CoreGate()) return;
            try
            {
                if (busy) { SetStatus("Wait for the current operation to finish."); return; }
                SetActivity(Action);
                ProgressValue(0, false, "Verifying local files...");
                Track("local_import");
                await Task.Factory.StartNew(() => LocalImport.Import(available, root, path, ShowTransferMessage), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                SetActivity(null);
                ShowHome();
                await RefreshKnownIssues(false);
                SetStatus("Local files verified and imported.");
                ProgressValue(1, false, "Import complete.");
            }
            catch (Exception error) { Fail(error); }
        }

        private async Task Update()
        {
            try
            {
                if (!await CoreGate()) return;
                if (busy) { SetStatus("Wait for the current operation to finish."); return; }
                var resumingTransfer = updateStop != null;
                if (!resumingTransfer && LauncherUpdate.Pending(root))
                    HandOff(false);
                else if (LauncherUpdate.Newer(available, SelfUpdate.Version))
                {
                    var release = LauncherUpdate.Release(await SelfUpdate.DownloadAsync(lifetime.Token), "Self-update " + available.Tag);
                    HandOff(false);
                }
                else if (!resumingTransfer && GameUpdateActionPage.NewerOnCurrentBranch(available, installed, SelectedGameChannel))
                {
                    Track("update_download_started", available);
                    SetActivity(Action);
                    await DownloadGame(available, false);
                    return;
                }
                else SetStatus("No update is available.");
            }
            catch (Exception error) { Fail(error); }
        }

        private async Task DownloadGame(Release release, bool specific)
        {
            if (closed || busy || handingOff) return;
            var cancellation = lifetime;
            if (cancellation.IsCancellationRequested) return;
            SetActivity(release.Launcher ? delegate { } : (Action)(delegate { SetStatus("Saving selected version for the next launch..."); }));
            Label details = Find<Label>("TransferDetails");
            CancellationTokenSource stop = null;
            try
            {
                bool launcherSwap = release.Launcher;
                if (updateStop != null) stop = updateStop;
                else stop = updateStop = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token);
                if (specific && !launcherSwap && File.Exists(Asset.StatePath(root))) File.Delete(Asset.StatePath(root));
                await GitHub.DownloadAndInstallAsync(release, root, stop.Token,
                    delegate(long received, long total, double speed)
                    {
                        double fraction = total <= 0 ? 0 : received / (double)total;
                        ProgressValue(fraction, false, Transfer.Detail(received, total, speed));
                    },
                    error =>
                    {
                        var pageError = Async.Failure(error);
                        Fail(pageError);
                        ShowRecovery(pageError, Retry, true);
                        return true;
                    });
                if (release.Launcher)
                {
                    HandOff(false);
                    return;
                }
                GameChannels.Save(root, SelectedGameChannel, release);
                LauncherIssues.Invalidate(root);
                try { ProtonSupport.MarkTested(root); } catch (Exception error) { Program.Log(root, "Proton marker skipped: " + error.GetType().Name); }
                Track("update_install_completed", release);
                ShowHome();
                await RefreshKnownIssues(false);
                SetStatus(specific ? "Selected release installed." : "The game is up to date.");
                ProgressValue(1, false, "Complete.");
            }
            catch (Exception error) { Fail(error); }
            finally { if (updateStop == stop) updateStop = null; SetActivity(null); }
        }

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

        internal async Task MonitorGame(Process process, string previousReport = null)
        {
            gameMonitoring=true; diagnosticsReady=false; PlayButton.IsEnabled=false;
            HeroPlayButton.Content="Monitoring game";
            VisualStateManager.GoToState(HeroPlayButton,"Busy",true);
            await Telemetry.WaitForExitAsync(process);
            gameMonitoring=false;
            var crash=CrashReports.Inspect(root,previousReport);
            if (!crash.HasReport && crash.UnexpectedExit) diagnosticsReady=false;
            await Dispatcher.InvokeAsync(()=>ApplyButton());
            if (crash.HasReport)
            {
                ShowMaintenance(true);
                SetStatus("The game stopped unexpectedly. A crash report is saved - use Share crash details from Health.");
            }
            else if (crash.UnexpectedExit)
            {
                ShowMaintenance(true);
                SetStatus("The game stopped unexpectedly. No crash dump was captured; use Share crash details after reproducing from launch.");
            }
        }
        internal async Task LaunchGame(string crashTestMode = null)
        {
            Core.Require(await TrustedVolume.Prepare(root, false), "Install the game on an NTFS volume before launching.");
            LauncherIssues.Invalidate(root);
            ProtonSupport.MarkTested(root);
            var status = LauncherIssues.Evaluate(root);
            if (LauncherIssues.AnyBlocking(status))
            {
                throw new InvalidOperationException("Restore the affected files before launching.");
            }
            if (!previewMode && !await ProtonRuntime.EnsureAsync(root,delegate(string label) { Dispatcher.Invoke(delegate { SetStatus(label); }); },false,true)) return;
            var previousReport=CrashReports.Latest(root);
            var run=Core.PathIn(root, "Bin/run.sh"); string path=run; string arguments="";
            string gameExecutable=Core.PathIn(root,"Bin/futureperfect_recomp.exe");
#if TS_ARM64
            var script=Core.PathIn(root,"Bin/run.cmd");
            Core.Require(File.Exists(script),"The ARM64X launcher is missing. Run a full verification and repair.");
            path=script;
            bool usePowerShellLauncher=false;
#else
            const bool usePowerShellLauncher=true;
#endif
            if (!previewMode)
            {
                string score=Core.PathIn(root,"Bin/frpc_scores.json");
                try { File.Copy(Core.PathIn(root,"Data/frpc_scores.json"),score,File.Exists(score)); } catch (Exception error) { Program.Log(root,"Score repair skipped: "+error.GetType().Name); }
                GameHardware.PrepareLaunchEnvironment(root);
                GameSessions.WriteProtonOptimizations(root);
            }
            else if (usePowerShellLauncher)
            {
                path=Core.PathIn(root,"Bin/run.ps1"); arguments=Quote(run+".bat")+" "+Quote(root);
            }
            var telemetry=LauncherSettings.Telemetry(root);
            if (!previewMode&&usePowerShellLauncher) try { var exclusion=LauncherSettings.DefenderExclusion(root); if(exclusion.Status==SettingStatus.Enabled) GameHardware.RepairDefender(root,delegate(string label) { Dispatcher.Invoke(delegate { SetStatus(label);}); }); } catch (Exception error) { Program.Log(root,"Defender setup skipped: "+error.GetType().Name); }
            if (!previewMode) ReconcileTelemetryAtLaunch();
            if (!previewMode&&telemetry.Status==SettingStatus.Enabled)
            {
                Dispatcher.Invoke(delegate { SetStatus(telemetry.Disclosed?"Sharing installed files, crashes, and device details. No personal save information is included.":"Launching without diagnostics. The first local consent notice appears after launch."); });
                if (DiagnosticsSharing.IsAppGameExecutable(root,gameExecutable)) { try { DiagnosticsCollector.Start(root,gameExecutable); diagnosticsReady=true; } catch (Exception error) { Program.Log(root,"Diagnostics collector skipped: "+error.GetType().Name); } }
                Telemetry.Record(root,"game_started");
                var started=new Process(){StartInfo=new ProcessStartInfo(path,arguments){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true}};
                if (!previewMode&&!string.IsNullOrWhiteSpace(crashTestMode)&&usePowerShellLauncher)
                {
                    started.StartInfo.Environment["TS_CRASH_TEST_GRANT"]=DiagnosticsCrashUploadResult.CrashTestGrant(root,gameExecutable)??"";
                    started.StartInfo.Environment["TS_CRASH_TEST_MODE"]=crashTestMode;
                }
                try{started.Start();GameLaunch.Wrap(root,started);await MonitorGame(started,previousReport);}catch(Exception error){gameMonitoring=false;DiagnosticsCollector.Stop();throw new InvalidOperationException("Couldn’t start TimeSplitters Future Perfect.",error);}
                return;
            }
            Process process;
            try
            {
                process=Process.Start(new ProcessStartInfo(path,arguments){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true});
            }
            catch (Exception error) { throw new InvalidOperationException("Couldn’t start TimeSplitters Future Perfect.",error); }
            GameLaunch.Wrap(root,process);
            await MonitorGame(process,previousReport);
        }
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

        internal async Task AppearanceSetup(string action)
        {
            if (ReferenceEquals(updateStop,WaitStop)) await Resume();
            else if(action==ResumeHandler) await Resume();
            else if(action==ClearCacheHandler) ClearCache();
            else Action();
        }

        internal bool AppearanceBusy { get { return busy; } }
        internal bool AppearanceChecking { get { return checking; } }
        internal bool AppearanceRunning { get { return gameMonitoring || Core.GameRunning(root); } }
        internal void AppearanceRefreshPlayAvailability(bool running)
        {
            Button("PlayButton").IsEnabled = !busy && gameInstalled && validData && !running;
        }
        internal bool AppearanceTransfer { get { return updateStop!=null; } }
        internal bool AppearanceOffersUpdate
        {
            get { return !busy && !checking && !AppearanceOffline && AppearancePrimary != "RetryButton" && Button("UpdateButton").IsEnabled && GameUpdateActionPage.NewerOnCurrentBranch(available, installed, SelectedGameChannel); }
        }
        internal string AppearanceCommand
        {
            get { return updateStop != null ? "PauseDownloadButton" : AppearanceOffersUpdate ? "UpdateButton" : AppearanceOffline && gameInstalled && validData ? "PlayButton" : AppearancePrimary; }
        }
        internal async Task AppearancePlayCurrent()
        {
            if(AppearanceCommand=="PauseDownloadButton") await Pause(); else if(AppearanceOffersUpdate) await Update(); else await Play();
        }
        internal Button AppearanceButton { get { return Button(AppearanceCommand); } }
        internal Release AppearanceInstalled
        {
            get
            {
                var tag=installed.Length>0?installed:(gameInstalled?"Unversioned":"Not installed");
                var channel=installed.Length>0?GameChannels.Installed(root):SelectedGameChannel;
                return new Release {Tag=tag,Channel=channel,ChannelName=GameChannels.Name(channel)};
            }
        }
        internal string AppearancePage
        {
            get
            {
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
            if(page=="Game settings")return Button("SettingsNav").IsEnabled;
            if(page=="Saves")return Button("SavesNav").IsEnabled;
            if(page=="Versions")return Button("GameVersionsButton").IsEnabled;
            if(page=="Repair"||page=="Diagnostics"||page=="Console")return Button("RepairNav").IsEnabled;
            return !busy||gameMonitoring;
        }
        internal void AppearanceNavigate(string page)
        {
            if(!AppearanceCanNavigate(page)) { SetStatus("Finish the current operation before opening "+page+"."); return; }
            if(page=="Home"||page=="Installation") ShowHome(); else if(page=="Game settings") ShowSettings(-1); else if(page=="Saves") ShowSaves(); else if(page=="Versions") ShowGameVersions(); else if(page=="What's new") ShowNews(); else if(page=="Console") ShowConsole(); else ShowMaintenance(page=="Diagnostics");
        }
        internal async Task AppearanceActivate()
        {
            await Task.Yield();
            Activate(this,EventArgs.Empty);
        }
        internal async Task AppearanceSwitch(Release target)
        {
            SelectGameChannel(target.Channel);
            Track("channel_changed",target);
            try { GameChannels.Save(root,SelectedGameChannel); RefreshChannelPicker(); } catch (Exception error) { Program.Log(root,"Channel preference skipped: "+error.GetType().Name); }
            if (!gameInstalled)
            {
                available = GameChannels.SelectedRelease(target.Channel);
                RefreshChannelPicker();
                await Check();
            }
            else await DownloadGame(target, true);
        }

        internal System.Threading.Tasks.Task AppearanceCheck(bool automatic = false) { return Check(automatic); }

        private void CleanupAfterGameStartup() { Core.CleanupGameAfterStartup(root); }

        private void SessionRecoveryCheck(object sender, EventArgs args)
        {
            if (!busy && !checking && !gameMonitoring) RecoverGameSession();
        }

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

        private void ShowTransferMessage(string message)
        {
            SetStatus(message);
            Text("TransferDetails", message);
        }
    }
}
