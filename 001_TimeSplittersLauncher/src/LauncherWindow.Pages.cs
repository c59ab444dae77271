/*
 * Code-behind for the launcher window's secondary pages (saves, news, maintenance and diagnostics)
 * and for the home screen's update and game-data state. Each page host is built lazily on first
 * visit and then reused. Pages and home buttons share the busy, checking and gameMonitoring flags
 * and the cached game and launcher verification results, and Refresh re-derives every button's
 * enabled state from them. Long work runs through MaintenanceOperation or Check; both mark the
 * window busy, run their I/O on the thread pool and clear busy in finally blocks so the UI always
 * unlocks. Check (LauncherWindow.Maintenance.cs) shows the result and hands failures to the
 * recovery panel.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace TimeSplitters.Launcher {
    public sealed partial class LauncherWindow {
        void ShowSaves()
        {
            // Save files must not change under a running game, so the page will not open while it
            // runs; preview mode skips that check.
            if (busy || (!previewMode && Core.GameRunning())) {SetStatus("Close the game before managing saves.");return;}
            if (settings!=null) settings.DismissPrompt();
            // The page is created and wired only once; on later visits the same instance is reused
            // and only reloaded below.
            if (savesPage==null) {
                savesPage=new SavesPage(root,previewMode,true);
                savesPage.OpenFolder += OpenFolder;
                savesPage.OpenSaveLocation += p=>{Directory.CreateDirectory(p);Process.Start(new ProcessStartInfo(p){UseShellExecute=true});};
                // The folder dialog's result is wrapped in a completed Task because the page
                // expects asynchronous pickers; a cancelled dialog yields null.
                savesPage.PickSaveFolder=()=>{using(var dialog=new System.Windows.Forms.FolderBrowserDialog{Description="Choose an empty folder or an existing TimeSplitters save folder."}) return Task.FromResult(dialog.ShowDialog()==System.Windows.Forms.DialogResult.OK?dialog.SelectedPath:null);};
                savesPage.PickMapExportFile=n=>{var dialog=new SaveFileDialog{Title="Export MapMaker map",FileName=n,DefaultExt=".tsmap",Filter="TimeSplitters map (*.tsmap)|*.tsmap",OverwritePrompt=true,AddExtension=true};return Task.FromResult(dialog.ShowDialog(Window)==true?dialog.FileName:null);};
                savesPage.PickMapImportFile=()=>{var dialog=new OpenFileDialog{Title="Import MapMaker map",Filter="TimeSplitters map (*.tsmap)|*.tsmap",CheckFileExists=true,Multiselect=false};return Task.FromResult(dialog.ShowDialog(Window)==true?dialog.FileName:null);};
                savesPage.PickMusicFiles=()=>{var dialog=new OpenFileDialog{Title="Import music",Filter="Music (*.wav;*.mp3)|*.wav;*.mp3",CheckFileExists=true,Multiselect=true};return Task.FromResult(dialog.ShowDialog(Window)==true?dialog.FileNames:null);};
                savesPage.RecycleMusic=RecycleFile;
                // The page reports its own long operations here so the whole window locks and
                // Refresh recomputes every button's enabled state.
                savesPage.BusyChanged+=value=>{busy=value;Refresh();};
                Find<ContentControl>("SavesHost").Content=savesPage.View;
            }
            // Reload runs on every visit, not just the first, so files changed outside the
            // launcher since the last visit are shown.
            savesPage.Reload();
            Find<Grid>("CommandCenter").Visibility=Visibility.Hidden;
            // Exactly one page host is visible at a time; every other host and the command center
            // are hidden before this one is shown.
            foreach (var name in new[]{"SettingsHost","MaintenanceHost","NewsHost","VersionsHost"}) Find<ContentControl>(name).Visibility=Visibility.Hidden;
            Find<ContentControl>("SavesHost").Visibility=Visibility.Visible;
            SelectNavigation("SavesNav");
        }

        void SelectNavigation(string active)
        {
            // The active button gets the dark blue background and light blue text; all other
            // buttons become transparent with the default pale text.
            foreach(var name in new[]{"HomeNav","NewsNav","SettingsNav","RepairNav","SavesNav"}) {bool selected=name==active;Button(name).Background=selected?new SolidColorBrush(Color.FromRgb(29,58,85)):Brushes.Transparent;Button(name).Foreground=new SolidColorBrush(selected?Color.FromRgb(134,205,255):Color.FromRgb(223,233,242));}
            if(Appearance!=null) Appearance.SynchronizeNavigation();
        }

        bool KnownIssuesVisible()
        {
            // True only when the news page is actually on screen in an unminimized, visible window
            // and nothing else is running, so background checks fetch known issues only when
            // someone can see them.
            return !previewMode&&!busy&&newsPage!=null&&Window.IsVisible&&Window.WindowState!=WindowState.Minimized&&Find<ContentControl>("NewsHost").Visibility==Visibility.Visible;
        }

        // Hosts actionable diagnostics and status, and local file verification/repair.
        MaintenancePage CreateMaintenancePage(bool diagnostics)
        {
            // One factory builds both the repair page and the diagnostics page; the diagnostics
            // flag decides which buttons are wired and which field stores the page.
            var page=new MaintenancePage(diagnostics,true);
            // Retry does three different things: on the diagnostics page it refreshes diagnostics;
            // on the repair page it resumes the update when a release is known, otherwise it
            // clears the recovery panel and checks again.
            page.Retry.Click+=async(object s,RoutedEventArgs e)=>{ if(diagnostics)await RefreshDiagnostics();else if(available!=null)await RetryDownload();else{ClearRecovery();await Check();} };
            page.ViewLogs.Click+=(object s,RoutedEventArgs e)=>OpenFolder(".launcher");
            page.Cancel.Click+=(object s,RoutedEventArgs e)=>{if(maintenanceStop!=null)maintenanceStop.Cancel();};
            if (diagnostics) {
                diagnosticsPage=page;
                page.OpenCrash.Click+=(object s,RoutedEventArgs e)=>OpenFolder("Logs/Crashes");
                // The latest crash report is saved as a ZIP where the player chooses; nothing is
                // written when the dialog is cancelled.
                page.ExportCrash.Click+=(object s,RoutedEventArgs e)=>{try{var id=CrashReports.Latest(root);if(id==null){page.Status("No completed crash report found.");return;}var save=new SaveFileDialog{Filter="ZIP archive (*.zip)|*.zip",FileName=id+".zip",Title="Save crash report - may contain personal information"};if(save.ShowDialog(Window)==true){CrashReports.Export(root,id,save.FileName);page.Status("Crash report exported locally. Nothing was uploaded.");}}catch(Exception ex){Fail(ex);}};
                page.Refresh.Click+=async(object s,RoutedEventArgs e)=>{await RefreshDiagnostics();};
                page.ReportBug.Click+=(object s,RoutedEventArgs e)=>OpenDiagnosticIssue(false);
                page.RequestEnhancement.Click+=(object s,RoutedEventArgs e)=>OpenDiagnosticIssue(true);
                // The report is always refreshed before copying, and the clipboard is written only
                // if that refresh succeeded.
                page.Copy.Click+=async(object s,RoutedEventArgs e)=>{await RefreshDiagnostics();if(diagnosticsReady) Clipboard.SetText(diagnosticsPage.Report.Text);};
            } else {
                repairPage=page;
                page.OpenFiles.Click+=(object s,RoutedEventArgs e)=>OpenFolder("");
                page.VerifyGame.Click+=async(object s,RoutedEventArgs e)=>{await VerifyFiles(false);};
                page.VerifyLauncher.Click+=async(object s,RoutedEventArgs e)=>{await VerifyFiles(true);};
                page.RepairGame.Click+=async(object s,RoutedEventArgs e)=>{await Repair(false);};
                page.RepairLauncher.Click+=async(object s,RoutedEventArgs e)=>{await Repair(true);};
                // Verification results already cached before this page existed are shown at once.
                page.SetVerification(gameVerification,launcherVerification);
            }
            return page;
        }

        void OpenDiagnosticIssue(bool enhancement)
        {
            if(busy||diagnosticsPage==null) return;
            // Preview mode never opens a browser and sends nothing.
            if(previewMode) {
                diagnosticsPage.Status("Preview only. GitHub drafts open from the installed launcher; no report was sent.");
                return;
            }
            // A bug report needs a successfully collected report; an enhancement request can open
            // without one.
            if(!enhancement&&!diagnosticsReady) {
                diagnosticsPage.Status("Refresh diagnostics before preparing a GitHub report.");
                return;
            }
            try {
                var draft=DiagnosticIssueDraft.Create(enhancement,diagnosticsPage.Report.Text);
                // An enhancement opens its URL directly and never touches the clipboard.
                if(enhancement) {
                    Process.Start(new ProcessStartInfo(draft.Url){UseShellExecute=true});
                    diagnosticsPage.Status("Improvement form opened. Describe your idea and review it before submitting.");
                    return;
                }
                var clipboardReady=false;
                // The clipboard is written before the browser opens, so every status message below
                // can say whether a full copy is available.
                try {
                    Clipboard.SetText(draft.ClipboardText);
                    clipboardReady=true;
                } catch {}
                try {
                    Process.Start(new ProcessStartInfo(draft.Url){UseShellExecute=true});
                } catch(Exception ex) {
                    diagnosticsPage.Status(clipboardReady
                        ? "Could not open the browser. The full report is copied; open GitHub Support and paste it into the report form."
                        : "Could not open the browser or clipboard. Copy the displayed report manually, then open GitHub Support.");
                    // Only the exception type name is logged, not its message.
                    Program.Log(root,"GitHub draft browser handoff failed ("+ex.GetType().Name+").");
                    return;
                }
                // When RequiresPaste is set, the user is told to paste the copied report;
                // otherwise the report is already in the draft and the clipboard copy is a backup.
                diagnosticsPage.Status(draft.RequiresPaste
                    ? clipboardReady
                        ? "GitHub draft opened. Paste the copied full report into Launcher diagnostics (optional), complete the form, and review before submitting."
                        : "GitHub draft opened. Clipboard unavailable: copy the report text here and paste it into Launcher diagnostics (optional)."
                    : "GitHub draft opened with diagnostics. Complete the form, review the details, and submit when ready."+(clipboardReady?" A full copy is on your clipboard.":" Clipboard copy was unavailable."));
            } catch(Exception ex) {
                diagnosticsPage.Status("Could not prepare the GitHub draft. Refresh diagnostics and try again.");
                Program.Log(root,"GitHub draft preparation failed ("+ex.GetType().Name+").");
            }
        }

        /// <summary>
        /// Open goes through the shell, so folders open in Explorer and files in their associated
        /// program; failures go to Fail instead of throwing.
        /// </summary>
        void Open(string path){try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception ex){Fail(ex);}}
        /// <summary>
        /// Folders are created before opening, so a missing logs or crashes folder opens empty
        /// instead of failing; an empty name opens the root.
        /// </summary>
        void OpenFolder(string name){try{var p=Core.PathIn(root,name);Directory.CreateDirectory(p);Open(p);}catch(Exception ex){Fail(ex);}}
        /// <summary>
        /// Fail does nothing once the window's lifetime is cancelled. Logging failures are
        /// swallowed. An extra dialog appears only when AntivirusErrors recognizes the exception.
        /// </summary>
        void Fail(Exception ex){if(lifetime.IsCancellationRequested) return;SetStatus(ex.Message);try{Program.Log(root,ex.ToString());}catch{}if(AntivirusErrors.Find(ex)!=null)MessageBox.Show(Window,RecoveryInfo.From(ex,false).Message,"Antivirus blocked a file",MessageBoxButton.OK,MessageBoxImage.Error);}

        void ClearRecovery()
        {
            // With retryOperation cleared, Refresh stops choosing RetryButton as the home screen's
            // primary action.
            retryOperation=null;
            Find<Panel>("RecoveryActions").Visibility=Visibility.Collapsed;
            Find<Grid>("UpdateActions").Visibility=Visibility.Visible;Find<StackPanel>("UpdateChannelSection").Visibility=Visibility.Visible;
            Find<TextBlock>("TransferDetails").Visibility=Visibility.Collapsed;
        }

        void ShowRecovery(Exception error,Func<Task>retry,bool download)
        {
            // The download flag changes the recovery text and the status below, which then says
            // the installed release is unchanged.
            var recovery=RecoveryInfo.From(error,download);
            retryOperation=retry;
            Bar.IsIndeterminate=false;
            Bar.Value=0;
            Text("ReleaseTitle",recovery.Title);
            Text("ReleaseDescription",recovery.Message);
            Button("RetryButton").Content=recovery.RetryLabel;Button("RetryButton").Visibility=Visibility.Visible;
            Find<Panel>("RecoveryActions").Visibility=Visibility.Visible;
            Find<Grid>("UpdateActions").Visibility=Visibility.Collapsed;Find<StackPanel>("UpdateChannelSection").Visibility=Visibility.Collapsed;
            Find<TextBlock>("TransferDetails").Visibility=Visibility.Collapsed;
            // A cancellation shows as Paused; every other error shows as Needs Attention.
            ShowUpdateState(error is OperationCanceledException?UpdatePresentationState.Paused:UpdatePresentationState.Error);
            SetHomePrimaryAction("RetryButton");
            SetStatus(download?"The installed release is unchanged. Retry when ready.":"You can retry or inspect the installed files.");
        }

        internal void SetHomePrimaryAction(string name)
        {
            // The chosen name is stored before styling, so Appearance.RefreshState reads the
            // current primary action.
            AppearancePrimary=name;
            foreach(var action in new[]{"PlayButton","UpdateButton","ImportButton","OpenDataButton","RetryButton"}) {
                if(action==name) PageTheme.Primary(Button(action));
                else PageTheme.Secondary(Button(action));
            }
            if(Appearance!=null) Appearance.RefreshState();
        }

        internal void ShowUpdateState(UpdatePresentationState state)
        {
            // Setting the state that is already shown does nothing, which avoids re-parsing the
            // icon geometry on every refresh.
            if(updatePresentation.HasValue && updatePresentation.Value==state) return;
            updatePresentation=state;
            // Each state gets its own label, its own icon path geometry and, except Checking,
            // Available and Downloading, which keep the default blue, its own color.
            string label,data,color="#85D4FF";
            switch(state) {
                case UpdatePresentationState.Checking:
                    label="CHECKING";data="M15,15 L21,21 M18,10 A8,8 0 1 1 2,10 A8,8 0 1 1 18,10";break;
                case UpdatePresentationState.Ready:
                    label="UP TO DATE";data="M4,12 L9,17 L20,6";color="#A4DDCC";break;
                case UpdatePresentationState.Available:
                    label="AVAILABLE";data="M12,3 L12,16 M6,10 L12,16 L18,10 M4,18 L4,21 L20,21 L20,18";break;
                case UpdatePresentationState.Downloading:
                    label="DOWNLOADING";data="M12,3 L12,16 M6,10 L12,16 L18,10 M4,21 L20,21";break;
                case UpdatePresentationState.Verifying:
                    label="VERIFYING";data="M12,2 L21,6 L20,15 L12,22 L4,15 L3,6 Z M7,11 L11,15 L17,8";break;
                case UpdatePresentationState.Paused:
                    label="PAUSED";data="M7,4 L7,20 M17,4 L17,20";color="#E3C794";break;
                case UpdatePresentationState.Error:
                    label="NEEDS ATTENTION";data="M12,2 L23,21 L1,21 Z M12,8 L12,14 M12,17 L12,17.5";color="#EDB4AC";break;
                default:
                    label="NO RELEASE";data="M12,2 A10,10 0 1 1 11.9,2 M12,10 L12,17 M12,6 L12,6.5";color="#B4C7D8";break;
            }
            Text("UpdateStateLabel",label);
            Find<TextBlock>("UpdateStateLabel").Foreground=PageTheme.Brush(color);
            var icon=Find<System.Windows.Shapes.Path>("UpdateStateIcon");
            icon.Data=Geometry.Parse(data);
            icon.Stroke=PageTheme.Brush(color);
            var progress=Find<ProgressBar>("UpdateProgress");
            // The progress bar shows only while checking, downloading or verifying; checking and
            // verifying use an indeterminate bar because they report no percentage.
            progress.Visibility=state==UpdatePresentationState.Checking||state==UpdatePresentationState.Downloading||state==UpdatePresentationState.Verifying?Visibility.Visible:Visibility.Hidden;
            progress.IsIndeterminate=state==UpdatePresentationState.Checking||state==UpdatePresentationState.Verifying;
            // Only Downloading keeps its progress value; every other state resets it to zero.
            if(state!=UpdatePresentationState.Downloading) progress.Value=0;
        }

        internal void SetGameDataPresentation(bool verified,bool exists)
        {
            var expander=Find<Expander>("GameDataExpander");
            expander.Header=verified?"Manage game data":exists?"Inspect game data":"Set up game data";
            // The expander is set only when the verified state changes, so a user's own expand or
            // collapse stands until the data state flips; unverified data opens it.
            if(displayedDataVerified!=verified) expander.IsExpanded=!verified;
            displayedDataVerified=verified;
            Text("GameDataHint",verified?"Your game data is ready. You only need to import it once.":exists?"Existing data needs attention. Open the folder to inspect it; your files have been kept.":"Import your supported US Xbox ISO or an extracted game folder.");
            // Import actions show only when no Data folder exists; existing data gets an
            // open-folder button instead.
            Find<Grid>("ImportActions").Visibility=exists?Visibility.Collapsed:Visibility.Visible;
            Button("OpenDataButton").Visibility=exists?Visibility.Visible:Visibility.Collapsed;
        }

        void Refresh()
        {
            // A manifest that cannot be read counts as no installed version, so the label falls
            // back below.
            try{installed=Core.InstalledVersion(root);}catch(Exception ex){installed="";SetStatus("Installed manifest could not be read: "+ex.Message);}
            // An install counts as present only when both the game executable and the launch
            // script exist.
            gameInstalled=File.Exists(Core.PathIn(root,"Bin/futureperfect_recomp.exe"))&&File.Exists(Core.PathIn(root,"Launch.ps1"));
            var xbe=Core.PathIn(root,"Data/default.xbe");
            // Data is valid only when default.xbe, pak and xmv all exist and the hash of
            // default.xbe equals one fixed expected value.
            validData=File.Exists(xbe)&&Directory.Exists(Core.PathIn(root,"Data/pak"))&&Directory.Exists(Core.PathIn(root,"Data/xmv"))&&Core.Hash(xbe)=="3cfd001a84fc3e08175d6c4b2e42ebf49577a089b5d0bd87ac724f61a41816bc";
            // Without a version the label reads UNVERSIONED if the game files exist and NOT
            // INSTALLED otherwise.
            Text("InstalledLabel",installed.Length>0?installed:(gameInstalled?"UNVERSIONED":"NOT INSTALLED"));
            Text("ReadyTitle",gameInstalled&&validData?"Ready to play":(gameInstalled?"Import game data":"Install game"));
            Text("ReadyDescription",gameInstalled&&validData?"Your game is installed and ready to launch.":(gameInstalled?"Import your US Xbox game once to start playing.":"Install a release, then import your US Xbox ISO."));
            var dataExists=Directory.Exists(Core.PathIn(root,"Data"));
            // This overrides the titles above whenever a Data folder exists but fails validation,
            // so the files are not treated as missing.
            if(dataExists&&!validData){Text("ReadyTitle","Check your game data.");Text("ReadyDescription","Existing Data is incomplete or unsupported. Choose Repair / Verify → Open game folder to inspect it; your files were kept.");}
            Text("DataLabel",validData?"●  Verified US Xbox data":(dataExists?"○  Data needs attention":"○  ISO required"));
            SetGameDataPresentation(validData,dataExists);
            // Importing is blocked whenever a Data folder exists, valid or not, so an import never
            // writes over existing files.
            Button("ImportButton").IsEnabled=Button("FolderButton").IsEnabled=!busy&&!dataExists;
            Button("PlayButton").IsEnabled=!busy&&gameInstalled&&validData&&!Core.GameRunning(root);
            // RepairNav stays enabled during a suspended verification, so the user can return to
            // the repair page while the game runs.
            Button("SettingsNav").IsEnabled=!busy&&(previewMode||!Core.GameRunning());Button("HomeNav").IsEnabled=Button("NewsNav").IsEnabled=Button("SavesNav").IsEnabled=!busy;Button("RepairNav").IsEnabled=(!busy)||gameMonitoring;
            if(maintenanceArea!=null) maintenanceArea.SetBusy(busy&&!gameMonitoring);
            if(repairPage!=null) repairPage.SetBusy(busy||checking,Core.GameRunning());
            if(diagnosticsPage!=null) diagnosticsPage.SetBusy((busy&&!gameMonitoring)||checking,Core.GameRunning());
            Button("GameVersionsButton").IsEnabled=!busy&&!checking;
            if(versionsPage!=null) versionsPage.SetBusy(busy||checking,Core.GameRunning());
            Button("RetryButton").IsEnabled=!busy&&!checking;
            Button("RecoveryRepairButton").IsEnabled=!busy&&!checking;
            Button("RecoveryLogsButton").IsEnabled=!busy;
            Button("CheckButton").IsEnabled=!busy&&!checking;
            channelPicker.SetEnabled(!busy&&!checking);
            Button("UpdateButton").IsEnabled=!busy&&!checking&&CanUpdate();
            // Saved download bytes take priority and show Resume download. Otherwise an installed
            // game shows Switch game channel when the available channel differs from the installed
            // one, or Update release when it matches; with no game installed the button shows
            // Install release.
            Button("UpdateButton").Content=DownloadTransfer.SavedBytes(Core.PathIn(root,".launcher/downloads/game"),available)>0?"Resume download":(gameInstalled?(available!=null&&available.Channel!=GameChannels.Installed(root)?"Switch game channel":"Update release"):"Install release");
            Button("RollbackButton").IsEnabled=!busy&&!checking&&Core.CanRollback(root)&&!Core.GameRunning();
            // Primary action priority: a pending retry, then install, then data setup (open folder
            // if Data exists, import if not), then Play.
            SetHomePrimaryAction(retryOperation!=null?"RetryButton":!gameInstalled?"UpdateButton":!validData?(dataExists?"OpenDataButton":"ImportButton"):"PlayButton");
            Text("ChannelBadge",PreviewChannel?"●  PREVIEW CHANNEL":"●  STABLE CHANNEL");
        }

        bool CanUpdate(){return GameChannels.CanInstall(available,installed);}
    }
}
