/*
 * Code-behind for the launcher window's secondary pages (saves, news, maintenance and diagnostics)
 * and for the home screen's update and game-data state. Each page host is built lazily on first
 * visit and then reused. Pages and home buttons share the busy, checking and gameMonitoring flags
 * and the cached game and launcher verification results, and Refresh re-derives every button's
 * enabled state from them. Long work runs through MaintenanceOperation or Check; both mark the
 * window busy, run their I/O on the thread pool and clear busy in finally blocks so the UI always
 * unlocks. Check selects a release source by mode, either shows the result or starts an update at
 * once, and hands failures to the recovery panel.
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

        public async void ShowNews()
        {
            // The news page is created lazily and shared with RefreshNews, which creates it too if
            // that runs first.
            if (newsPage==null) newsPage=new WhatsNewPage();
            SelectNavigation("NewsNav");
            Find<ContentControl>("NewsHost").Content=newsPage.View;
            Find<Grid>("CommandCenter").Visibility=Visibility.Hidden;
            foreach (var name in new[]{"SettingsHost","SavesHost","MaintenanceHost","VersionsHost"}) Find<ContentControl>(name).Visibility=Visibility.Hidden;
            Find<ContentControl>("NewsHost").Visibility=Visibility.Visible;
            // force asks the page to refresh known issues even when it would otherwise skip them;
            // BeginRefresh decides whether a fetch actually starts.
            await RefreshKnownIssues(true);
        }

        bool KnownIssuesVisible()
        {
            // True only when the news page is actually on screen in an unminimized, visible window
            // and nothing else is running, so background checks fetch known issues only when
            // someone can see them.
            return !previewMode&&!busy&&newsPage!=null&&Window.IsVisible&&Window.WindowState!=WindowState.Minimized&&Find<ContentControl>("NewsHost").Visibility==Visibility.Visible;
        }

        internal async Task RefreshKnownIssues(bool force)
        {
            // BeginRefresh returning false means a refresh is already running or is not due, so no
            // client is created and EndRefresh is not called.
            if(!newsPage.BeginRefresh(force)) return;
            var client=Program.CreateGitHubClient(5);
            try {
                // The fetch runs on the thread pool; the result is applied after the await, back
                // on the UI thread.
                var result=await System.Threading.Tasks.Task.Run(()=>KnownIssueFetcher.Run(client));
                // In preview mode the fetched result is thrown away, but the finally block still
                // disposes the client and ends the refresh.
                if(previewMode) return;
                if(result.Available) newsPage.SetKnownIssues(result);
                else newsPage.KnownIssuesUnavailable(result.Message);
            } finally {
                // The finally block disposes the client and ends the refresh even if the fetch
                // throws, so the page never stays stuck in its loading state.
                client.Dispose();
                newsPage.EndRefresh();
            }
        }

        async Task RefreshNews()
        {
            if(newsPage==null) newsPage=new WhatsNewPage();
            // Overlapping requests are dropped while a load is in progress, so only one HTTP
            // client and one fetch exist at a time.
            if(newsPage.IsLoading) return;
            newsPage.Loading();
            var client=Program.CreateGitHubClient(7);
            try {
                var release=await System.Threading.Tasks.Task.Run(()=>NewsSource.ReadLatest(client));
                if(!previewMode) newsPage.SetRelease(release);
            } catch(Exception ex) {
                // A cancellation passes a null message, so the page shows its generic unavailable
                // state instead of cancellation text.
                if(!previewMode) newsPage.Unavailable(ex is OperationCanceledException?null:ex.Message);
            } finally {client.Dispose();}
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
            page.Retry.Click+=async(object s,RoutedEventArgs e)=>{ if(diagnostics)await RefreshDiagnostics();else if(available!=null)await MaintenanceOperation(page,UpdateTask);else{ClearRecovery();await Check();} };
            page.ViewLogs.Click+=(object s,RoutedEventArgs e)=>OpenFolder(".launcher/logs");
            page.Cancel.Click+=(object s,RoutedEventArgs e)=>CancelUpdate(null);
            if (diagnostics) {
                diagnosticsPage=page;
                page.OpenCrash.Click+=(object s,RoutedEventArgs e)=>OpenFolder(".launcher/crashes");
                // Crash report paths are passed relative to the root, for example a crash file
                // named a.json becomes .launcher/crashes/a.json.
                page.ExportCrash.Click+=(object s,RoutedEventArgs e)=>{Export(Directory.GetFiles(Core.PathIn(root,".launcher/crashes"),"*.json").Select(f=>Path.Combine(".launcher/crashes", Path.GetFileName(f))).ToArray(),"Crash Reports");};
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
                page.RepairGame.Click+=async(object s,RoutedEventArgs e)=>{await RepairFiles(false);};
                page.RepairLauncher.Click+=async(object s,RoutedEventArgs e)=>{await RepairFiles(true);};
                // Verification results already cached before this page existed are shown at once.
                page.SetVerification(gameVerification,launcherVerification);
            }
            return page;
        }

        async Task EnsureDiagnostics()
        {
            // Each verification runs only when its cache is empty, so revisiting the page reuses
            // earlier results until something resets them to null.
            if (gameVerification==null) gameVerification=await Task.Run(()=>VerificationService.VerifyGame(root,available,PreviewChannel));
            if (launcherVerification==null) launcherVerification=await Task.Run(()=>VerificationService.VerifyLauncher(root));
            if (repairPage!=null) repairPage.SetVerification(gameVerification,launcherVerification);
            // A full diagnostics refresh runs only when the report is still empty, so the
            // collected report survives page switches.
            if (diagnosticsPage==null||diagnosticsPage.Report.Text.Length==0) await RefreshDiagnostics();
        }

        public async void ShowMaintenance(bool diagnostics)
        {
            // The maintenance area and its two pages are built on first use; the channel handler
            // below is attached only once with them.
            if (maintenanceArea==null) {
                maintenanceArea=new MaintenanceArea(CreateMaintenancePage(false),CreateMaintenancePage(true));
                Find<ContentControl>("MaintenanceHost").Content=maintenanceArea.Region;
                // A channel change drops the cached game verification, because the files must now
                // be checked against a different release.
                channelPicker.TargetChanged+=()=>{gameVerification=null;gameMonitoring=false;ShowOverview("RepairNav");SetStatus("Choose Repair / Verify if you want a fresh file check before updating.");};
            }
            maintenanceArea.Select(diagnostics);
            ShowOverview(diagnostics?"RepairNav":"");
            // On the diagnostics page all work is delegated to EnsureDiagnostics; the
            // repair-specific resume and verification below apply only to the repair page.
            if (diagnostics) { await EnsureDiagnostics();return;}
            if(busy) return;
            // A verification that was suspended because the game was running resumes here; the
            // task is not awaited, and any failure goes to FailMaintenance on the UI thread.
            if(gameMonitoring&&repairPage!=null) {
                SetStatus("Game running. Verification has resumed.");
                MaintenanceOperation(repairPage,VerifyGameTask).ContinueWith(FailMaintenance,TaskScheduler.FromCurrentSynchronizationContext());
                return;
            }
            // ClearBusy runs before the awaits below, so the page stays usable while the cached
            // verifications are filled in.
            ClearBusy(false);
            if(gameVerification==null) gameVerification=await Task.Run(()=>VerificationService.VerifyGame(root,available,PreviewChannel));
            if(launcherVerification==null) launcherVerification=await Task.Run(()=>VerificationService.VerifyLauncher(root));
            if(repairPage!=null) repairPage.SetVerification(gameVerification,launcherVerification);
            SetStatus("Choose a check or repair.");
        }

        async Task MaintenanceOperation(MaintenancePage page,Func<CancellationToken,Task> operation,bool download=false)
        {
            // Setting gameMonitoring back to false stops ShowMaintenance from treating this run as
            // a suspended one.
            gameMonitoring=false;
            MarkBusy();page.SetBusy(true,Core.GameRunning());page.SetActive(true);page.Step("●","Preparing","","0%","",false);page.Progress(0,1);Taskbar(0,0);
            using (var monitor=new CancellationTokenSource())
            {
                // The operation stops on window shutdown (lifetime) or when the game monitor's
                // source is cancelled, whichever comes first.
                var ct=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token,monitor.Token).Token;
                var finished=false;
                // The monitor reads finished through a delegate, so it sees the latest value as
                // the flags below change.
                var monitoring=MonitorGame(monitor.Token,()=>finished);
                try {
                    await operation(ct);
                    finished=true;
                    // Wait(0) polls the monitor without blocking. A negative result means the game
                    // is running: the operation waits for it to close and then runs again. A
                    // positive result means the launcher is re-verified and the window closes.
                    var game=monitoring.Wait(0);
                    if(game<0) {
                        SetStatus("Game running. Verification will resume when the game closes.");
                        finished=false;
                        await monitoring;
                        await operation(ct);
                        finished=true;
                    } else if(game>0) {
                        // A failed launcher re-verification is ignored so that the window still
                        // closes.
                        try {launcherVerification=await Task.Run(()=>VerificationService.VerifyLauncher(root));}catch{}
                        gameMonitoring=false;
                        await Close();
                        return;
                    }
                } catch(OperationCanceledException) {SetStatus("Paused. Press Resume to continue.");}
                finally {
                    page.SetActive(false);
                    // gameMonitoring survives this method exactly when the monitor source was
                    // cancelled; ClearBusy then gets the inverse.
                    gameMonitoring=monitor.IsCancellationRequested;
                    ClearBusy(!gameMonitoring);
                    Taskbar(0,0);
                }
            }
        }

        async Task VerifyFiles(bool launcher)
        {
            // The completion message is set even after a pause, because MaintenanceOperation
            // handles cancellation itself and does not rethrow it.
            await MaintenanceOperation(repairPage,launcher?VerifyLauncherTask:VerifyGameTask);
            SetStatus(launcher?"Launcher verification complete.":"Game verification complete.");
        }

        async Task RefreshDiagnostics()
        {
            // The caches are reset before the guard, so a skipped refresh still leaves the next
            // visit to re-verify.
            gameVerification=null;launcherVerification=null;diagnosticsReady=false;
            if(busy||diagnosticsPage==null||diagnosticsPage.Busy) return;
            // Builds without GitHub access get a fixed report and status on the repair page
            // instead of any collection.
            if(!WhatsNewPage.HasGitHubAccess) {
                PageTheme.Muted(repairPage.Report);
                repairPage.Report.Text="Diagnostics are unavailable in this launcher build. Repair controls are available.";
                repairPage.Status("Diagnostics unavailable. Repair remains available.");
                return;
            }
            var page=diagnosticsPage;
            page.SetActive(true);page.Step("●","Collecting","","0%","",false);page.Progress(0,1);
            page.SetBusy(true,Core.GameRunning());
            page.SetKnownIssuesOnly(true);
            // The revision ties this load to the page; CompleteReportLoad rejects results from a
            // load that a later one has superseded.
            var revision=page.BeginReportLoad();
            var client=Program.CreateGitHubClient();
            try {
                gameVerification=await Task.Run(()=>VerificationService.VerifyGame(root,available,PreviewChannel));
                launcherVerification=await Task.Run(()=>VerificationService.VerifyLauncher(root));
                page.SetVerification(gameVerification,launcherVerification);
                page.SetKnownIssuesOnly(false);
                page.Status("Checking GitHub for support updates.");
                // The report language is French only for a French UI culture; every other culture
                // gets English.
                var language=CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.Equals("fr",StringComparison.OrdinalIgnoreCase)?"fr":"en";
                var report=await Task.Run(()=>DiagnosticsService.Collect(root,installed,available,PreviewChannel,client,language));
                // A stale revision or a replaced diagnostics page discards this report without
                // touching the UI.
                if(!page.CompleteReportLoad(revision)||diagnosticsPage!=page) return;
                page.SetReport(report);
                diagnosticsReady=true;
                page.Step("✓","Support up to date","","100%","",false);page.Progress(1,1);page.Status("Diagnostics are ready.");
            } catch(Exception ex) {
                if(!page.CompleteReportLoad(revision)||diagnosticsPage!=page) return;
                diagnosticsReady=false;
                // Only a GitHubAccessException flagged Unavailable gets the first status wording;
                // every other error gets the second.
                var unavailable=ex is GitHubAccessException && ((GitHubAccessException)ex).Unavailable;
                page.Step("!","Runtime diagnostics unavailable. Game verification is ready.","",PageTheme.Risk,false);
                // The fallback report is stamped with local time and offset in invariant format,
                // for example 2024-01-05 14:03:09 +01:00.
                page.Report.Text="Runtime diagnostics could not be collected. Game verification is ready.\r\n"+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz",CultureInfo.InvariantCulture);
                page.Status(unavailable?"Diagnostics unavailable. Repair remains available.":"Diagnostics unavailable. Repair controls remain available.");
            } finally {
                // SetBusy goes through diagnosticsPage, the current page, so its state follows the
                // window's busy and checking flags even after a stale load.
                page.EndReportLoad(revision);diagnosticsPage.SetBusy(busy||checking,Core.GameRunning());
            }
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

        async Task RepairFiles(bool launcher)
        {
            // Repaired and quarantined paths collect in one builder that lives outside the
            // operation delegate.
            var report=new System.Text.StringBuilder();
            await MaintenanceOperation(repairPage,async ct=>{
                // The progress callback marshals through Invoke, because repair progress may be
                // reported off the UI thread.
                var result=await Core.RepairVerified(root,available,p=>Invoke(repairPage,new Action<double>(d=>repairPage.Progress(d,1))),launcher,PreviewChannel,ct);
                foreach(var path in result.Repaired) report.AppendLine("Repaired: "+path);
                foreach(var path in result.Quarantined) report.AppendLine("Quarantined: "+path);
                // An empty builder means nothing was repaired or quarantined, so a no-change
                // message is shown instead.
                Invoke(repairPage,new Action(()=>repairPage.Report.Text=report.Length>0?report.ToString():"No changes were needed."));
                // Only a game repair updates the shown game result; null is passed for the
                // launcher result.
                if(!launcher) repairPage.SetVerification(result.Game,null);
            },true);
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
            Button("RetryButton").Content=recovery.RetryLabel;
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

        async Task Check()
        {
            await Check(false);
        }

        async Task Check(bool automatic){
            // Overlapping checks are dropped, as are checks while another operation holds busy.
            if(busy||checking) return;
            checking=true;
            if(diagnosticsPage!=null&&!gameMonitoring) diagnosticsPage.SetBusy(true,Core.GameRunning());
            ShowUpdateState(UpdatePresentationState.Checking);
            try {
                // In preview mode the release comes from a fixed tag built from the installed
                // version, for example version 1.2.0 gives tag v1.2.0-game.
                if(previewMode) {
                    var repository=GitHubReleases.DefaultRepository;
                    var sourceTag="v"+GameChannels.Version(root)+"-game";
                    available=GameChannels.StampForInstall(GitHubReleases.FindAsset(
                        new GitHubReleases().GetRelease(repository,sourceTag),"")).WithRepository(repository);
                } else if(PreviewChannel) available=await Task.Run(()=>GameChannels.StampForInstall(PreviewHistory.Load(root,true).First(r=>r.Channel==GameChannels.Preview).WithRepository(GitHubReleases.DefaultRepository)));
                else available=await Task.Run(()=>{var repository=GitHubReleases.DefaultRepository;return GameChannels.StampForInstall(GitHubReleases.FindAsset(new GitHubReleases().GetLatest(repository),"game-v").WithRepository(repository));});
                // A release without a repository gets the default one, so later download steps
                // always have a repository.
                if(available.Repository==null) available=available.WithRepository(GitHubReleases.DefaultRepository);
                // When the channel must switch, the update starts right away instead of waiting
                // for the user to press Update.
                if(GameChannels.ShouldSwitchChannel(available,installed)) {
                    var testerBuild=PreviewChannel;
                    var label=GameChannels.Label(available.Channel,testerBuild);
                    var installedLabel=GameChannels.Label(GameChannels.Installed(root),testerBuild);
                    // Saved download bytes are looked up only outside preview mode, to choose
                    // between the resume message and the preparing message.
                    var downloaded=!previewMode&&DownloadTransfer.SavedBytes(Core.PathIn(root,".launcher/downloads/game"),available)>0;
                    Result("Game update available");
                    Text("ReleaseDescription","Preparing the "+label+" release. Your "+installedLabel+" content is kept separately.");
                    Text("ReleasePublished","Review and install");
                    Text("ReleaseSize",Format(available.Size));
                    PageTheme.Hidden(Bar);
                    SetStatus(downloaded?"A verified "+label+" update is ready to resume.":"Preparing the "+label+" update. Your "+installedLabel+" content is kept separately.");
                    ShowUpdateState(UpdatePresentationState.Available);
                    try {
                        await UpdateTask();
                    } catch(Exception ex) {
                        if(lifetime.IsCancellationRequested) return;
                        // The release is captured before the busy and transfer state are reset, so
                        // the size shown comes from the release that failed.
                        var retryAvailable=available;
                        ClearBusy(true);ClearTransfer();
                        // checking is reset here, and again in the finally block, so the recovery
                        // panel opens with its buttons enabled.
                        checking=false;
                        Result("Game update failed");
                        Text("ReleaseDescription",RecoveryInfo.From(ex).Message);
                        Text("ReleasePublished","Retry from the recovery panel");
                        Text("ReleaseSize",Format(retryAvailable.Size));
                        SetStatus("The installed "+installedLabel+" release is unchanged. Retry when ready.");
                        ShowUpdateState(ex is OperationCanceledException?UpdatePresentationState.Paused:UpdatePresentationState.Error);
                        SetHomePrimaryAction("RetryButton");
                        ShowRecovery(ex,()=>UpdateTask(),true);
                    }
                    // This return still runs the finally block, so busy and checking are cleared
                    // after the switch attempt, whether it succeeded or failed.
                    return;
                }
                var label2=GameChannels.Label(available.Channel,PreviewChannel);
                if(GameChannels.CanInstall(available,installed)){
                    var downloaded=!previewMode&&DownloadTransfer.SavedBytes(Core.PathIn(root,".launcher/downloads/game"),available)>0;
                    // The version arrow appears only when both the installed and the available
                    // version are known, for example 1.1 → 1.2.
                    var versions=!string.IsNullOrWhiteSpace(installed)&&!string.IsNullOrWhiteSpace(available.GameVersion);
                    Result("Game update available"+(versions?" · "+installed+" → "+available.GameVersion:""));
                    // An interrupted download with saved bytes shows as Paused, not Available.
                    Text("ReleaseDescription",downloaded?"A verified "+label2+" channel update is ready to resume.":"Install the "+label2+" channel release."+(versions?" This replaces "+installed+" under the Current folder.":""));ShowUpdateState(downloaded?UpdatePresentationState.Paused:UpdatePresentationState.Available);
                } else if(!(string.IsNullOrWhiteSpace(available.Channel) || available.Channel==GameChannels.Installed(root))){
                    Result("No trusted "+label2+" release");
                    Text("ReleaseDescription","No trusted matching release is currently installable.");ShowUpdateState(UpdatePresentationState.Empty);
                } else {Result("You're up to date");Text("ReleaseDescription","Your game is current.");ShowUpdateState(UpdatePresentationState.Ready);}
                Text("UpdateCurrentVersion",installed);
                Text("ReleaseTitle",available.FriendlyVersion());Text("ReleasePublished",available.Published==null?"":available.Published.Value.ToShortDateString());Text("ReleaseSize",Format(available.Size));
                PageTheme.Hidden(Bar);
                SetStatus("Ready.");
            } catch(Exception ex) {
                Text("ReleaseDescription",RecoveryInfo.From(ex).Message);
                // Known issues are fetched here only for automatic checks while the news page is
                // on screen, so a failed update check can show current issues.
                if(automatic&&KnownIssuesVisible()) {
                    var result=await Task.Run(()=>KnownIssueFetcher.Run(Program.CreateGitHubClient(5)));
                    if(result.Available) newsPage.SetKnownIssues(result); else newsPage.KnownIssuesUnavailable(result.Message);
                }
                SetStatus("The update service is unavailable. You can keep playing or repair local files.");
                ShowUpdateState(ex is OperationCanceledException?UpdatePresentationState.Paused:UpdatePresentationState.Error);
                // Fail logs the error and may show an antivirus dialog, but only after the update
                // status has been set above.
                Fail(ex);
            } finally {
                // Busy and checking are always cleared at the end, so the update buttons unlock
                // even after a failure.
                ClearBusy(true);checking=false;
            }
        }
    }
}
