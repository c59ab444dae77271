/*
 * Builds the launcher's main window from an embedded XAML resource and wires its buttons, window
 * events and page switches to the update, import, launch, saves, versions and news flows. The
 * constructor loads the window, applies the theme and embedded images, then either fills in fixed
 * sample text in preview mode or attaches the real handlers. Those handlers coordinate through
 * shared fields. busy blocks settings, saves and closing. updateStop lets the pause button and the
 * Closing handler cancel a running download. closeAfterTransfer turns that cancellation into
 * closing the window. pendingCrash steers startup and activation toward the game log. The page
 * methods here share one window: each hides the other hosts before showing its own and
 * highlighting its navigation button.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WF=System.Windows.Forms;
#pragma warning disable CS0618

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        /// <summary>
        /// Every control lookup goes through FindName on this window, so an element renamed in the
        /// XAML makes Find return null at the call site.
        /// </summary>
        public readonly Window Window;
        /// <summary>
        /// The as cast yields null both for a missing name and for an element of another type.
        /// Callers such as Text and Button use the result without checking it.
        /// </summary>
        T Find<T>(string name) where T:class{return Window.FindName(name) as T;}
        Button Button(string name){return Find<Button>(name);}
        void Text(string name,string value){Find<TextBlock>(name).Text=value;}
        /// <summary>
        /// The bar is looked up again on every access rather than cached, so it always reflects the
        /// currently loaded window.
        /// </summary>
        ProgressBar Bar{get{return Find<ProgressBar>("OperationProgress");}}
        string SelectedGameChannel{get{return channelPicker.Selected;}}
        /// <summary>
        /// Any selection other than exactly "stable" counts as a preview channel, including an
        /// empty or null one.
        /// </summary>
        bool PreviewChannel{get{return SelectedGameChannel != "stable";}}
        /// <summary>
        /// Passes null as the third argument, whereas the constructor's first call passes the
        /// preview track read from disk.
        /// </summary>
        void SetChannels(Release[] releases,string selected){
            channelPicker.SetReleases(releases,selected,null);
        }
        static Action<string> keepNewsSettled;
        static Func<Task<string>> pickNewsSave;
        /// <summary>
        /// Uses the installed tag when one is recorded. Otherwise the value is "Unversioned" if
        /// game files exist, or empty. For example, installed "" with gameInstalled true gives
        /// "Unversioned".
        /// </summary>
        string NewsGameVersion{get{return installed.Length>0? installed : (gameInstalled? "Unversioned": "");}}
        public void SetStatus(string value){Text("StatusText",value);}
        public LauncherWindow(string path,bool preview) : this(path,preview,new ReleaseClient()) {}
        /// <summary>
        /// Cancelled by the Closed handler. Its token is passed to release queries so pending
        /// requests end when the window closes.
        /// </summary>
        readonly CancellationTokenSource lifetime=new CancellationTokenSource();
        readonly string root;readonly bool previewMode;readonly ReleaseClient client;
        /// <summary>
        /// installed is the empty string when no release is recorded, and many checks below treat
        /// installed.Length==0 as "not installed". nextVersionsPage is the next history page to
        /// request and starts at 1.
        /// </summary>
        Release available;int nextVersionsPage=1;string newsContext="";string installed="";
        readonly GameChannelPickerPage channelPicker=new GameChannelPickerPage();
        SettingsPage settings;SavesPage savesPage;MaintenancePage repairPage,diagnosticsPage;MaintenanceArea maintenanceArea;WhatsNewPage newsPage;GameVersionsPage versionsPage;CancellationTokenSource versionsStop,newsStop,issuesStop;DateTime issuesNextCheckUtc;DispatcherTimer issuesTimer;
        bool newsReady;VerificationResult gameVerification,launcherVerification;bool diagnosticsReady,pendingCrash,gameMonitoring;
        DispatcherTimer sessionTimer;
        /// <summary>
        /// retryOperation is the operation the Retry button reruns. updateStop exists only while a
        /// download runs and is reset to null in the finally blocks.
        /// </summary>
        CancellationTokenSource maintenanceStop,updateStop;Func<Task> retryOperation;
        /// <summary>
        /// closeAfterTransfer is set by the Closing handler when it cancels a download, so the
        /// cancel handler closes the window instead of showing it again. handingOff lets the window
        /// close while busy and skips the session check on activation.
        /// </summary>
        bool closeAfterTransfer,busy,checking,handingOff,validData,gameInstalled;
        bool? displayedDataVerified;
        UpdatePresentationState? updatePresentation;
  internal LauncherWindow(string path,bool preview,ReleaseClient releases){
   root=path;previewMode=preview;client=releases;
   // The window must be loaded from the embedded resource before anything else, since every later
   // Find resolves names against it.
   using(Stream s=Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.xaml")){Window=(Window)System.Windows.Markup.XamlReader.Load(s);}
   Window.Resources.MergedDictionaries.Add(PageTheme.Resources());
   Find<ContentControl>("GameChannelPickerHost").Content=channelPicker.View;
   channelPicker.SetReleases(new Release[0],GameChannels.Read(root),GameChannels.ReadPreviewTrack(root));
   ShowUpdateState(UpdatePresentationState.Checking);
   // Keeps row 2 of the command centre at the grid height minus 460, clamped to 144..228. For
   // example, height 620 gives 160, height 800 gives 228 and height 500 gives 144.
   Find<Grid>("CommandCenter").SizeChanged+=delegate(object s,SizeChangedEventArgs e){Find<Grid>("CommandCenter").RowDefinitions[2].Height=new GridLength(Math.Max(144,Math.Min(228,e.NewSize.Height-460)));};
   WindowTheme.Attach(Window);
   // BitmapCacheOption.OnLoad decodes the whole image immediately, so the icon stays valid after
   // the using block disposes the stream.
   using(Stream icon=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico"))
    Window.Icon=BitmapFrame.Create(icon,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
   Text("LauncherVersionLabel","TSFP  /  COMMUNITY PC PROJECT  /  LAUNCHER v1.6.2");
     // When the logo resource exists, it replaces the text fallbacks in both the hero title and
     // the sidebar. The sidebar subtitle is the 228×22 region at (263,150) cut from the same
     // bitmap. Freezing makes each bitmap immutable so one instance can back several Image
     // controls.
     using(Stream logo=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-logo.png")){if(logo!=null){var source=BitmapFrame.Create(logo,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);source.Freeze();Find<Image>("SidebarLogo").Source=source;Find<Image>("HeroTitle").Source=source;Find<Image>("HeroTitle").Visibility=Visibility.Visible;Find<StackPanel>("HeroTitleFallback").Visibility=Visibility.Collapsed;var subtitle=new CroppedBitmap(source,new Int32Rect(263,150,228,22));subtitle.Freeze();Find<Image>("SidebarSubtitle").Source=subtitle;Find<StackPanel>("SidebarBrand").Visibility=Visibility.Visible;Find<StackPanel>("SidebarBrandFallback").Visibility=Visibility.Collapsed;}}
   using(Stream banner=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-banner.png")){if(banner!=null){var source=BitmapFrame.Create(banner,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);source.Freeze();var border=Find<Border>("HeroBanner");Find<Image>("HeroPhoto").Source=source;border.Visibility=Visibility.Visible;Find<Grid>("HeroFallback").Visibility=Visibility.Collapsed;}}
   using(Stream backdrop=Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-backdrop.png")){if(backdrop!=null){var source=BitmapFrame.Create(backdrop,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);source.Freeze();Find<Image>("HeroBackdrop").Source=source;}}
   // Brings the buttons and labels in line with the current state before any handler can fire.
   Refresh();
   Button("SettingsNav").Click+=delegate{ShowSettings();};
   Button("HomeNav").Click+=delegate{ShowHome();};
   Button("RepairNav").Click+=delegate{ShowMaintenance(false);};
   Button("NewsNav").Click+=delegate{ShowNews();};
   Button("ReleaseNotesButton").Content="What's new";
   Button("ReleaseNotesButton").Click+=delegate{ShowNews();};
   Button("GameVersionsButton").Click+=delegate{ShowGameVersions();};
   // Reads the field once, so the null check and the Cancel call act on the same source even if
   // the field is cleared between them.
   Button("PauseDownloadButton").Click+=delegate{var value=updateStop;if(value!=null)value.Cancel();};
   Button("RetryButton").Click+=async delegate{
    try{await retryOperation();}catch(Exception error){Fail(error);}
   };
   Button("RecoveryRepairButton").Click+=delegate{ShowMaintenance(false);};
   // In preview mode the log and data folder buttons do nothing.
   Button("RecoveryLogsButton").Click+=delegate{if(!previewMode)OpenFolder(".launcher");};
   Button("OpenDataButton").Click+=delegate{if(!previewMode)OpenFolder("Data");};
   // Stops both timers, then cancels lifetime so awaits on its token end with
   // OperationCanceledException, and only then disposes the release client.
   Window.Closed+=delegate{
    if(sessionTimer!=null)sessionTimer.Stop();
    if(issuesTimer!=null)issuesTimer.Stop();
    lifetime.Cancel();client.Dispose();};
   // On each activation, unless already monitoring a game or handing off, this looks off the UI
   // thread for a running game session. A running session whose id does not match the context
   // recorded for root is monitored instead. Otherwise a pending crash with a hidden settings page
   // opens the log view, and pendingCrash is cleared once that view reports ready.
   Window.Activated+=async delegate{
    if(gameMonitoring||handingOff)return;
    AppSessions.Entry active=await Task.Run(delegate{return Core.ActiveGameSessionIfAny();});
    if(active!=null&&active.Status==AppSessions.StatusRunning&&!AppSessions.Match(Contexts.Read(root),active.SessionId)){
      MonitorGameSession(active);return;}
    if(!previewMode&&pendingCrash&&settings!=null&&!settings.Visible)TryDo("Could not show your game log",delegate{
     settings.PrepareForRecovery(CrashMonitor.TimeSplittersLogPath(),
      CrashMonitor.TimeSplittersPreviousLogPath(),CrashMonitor.ReadLog,delegate{pendingCrash=false;SetStatus("Game log ready.");});
    Window.WindowState=WindowState.Normal;Window.Activate();});
   };
   // Preview mode fills fixed sample labels and returns here. Play, Import, Update, Saves
   // navigation, the Loaded check and the Closing guard are therefore never attached in this mode.
   if(previewMode){
    SetChannels(new Release[]{new Release{Tag="v0.4.0-story-coop.1",Channel="story-coop",ChannelName="Story Co-op Preview"}},"story-coop");
    Text("InstalledLabel","v0.4.0-story-coop.1 (sample)");Text("ChannelBadge","●  PREVIEW CHANNEL");Text("ReadyTitle","Ready to play");
    Text("ReadyDescription","Your game is installed and ready to launch.");
    Text("DataLabel","●  Verified US Xbox data");
    SetGameDataPresentation(true,true);
    Text("ReleaseTitle","You're on the latest release.");
    Text("ReleaseDescription","The installed game is up to date. New releases appear here when published.");
    SetStatus("Ready.");Button("PlayButton").IsEnabled=true;
    ShowUpdateState(UpdatePresentationState.Ready);
    SetHomePrimaryAction("PlayButton");return;
   }
   // Re-reads the saved channel for root; the release list stays empty until a check fills it.
   SetChannels(new Release[0],GameChannels.Read(root));
   // Switching channel runs a full check with the forced flag off; failures go to Fail.
   channelPicker.Changed+=async delegate{
    try{await CheckAllAsync(false);}catch(Exception error){Fail(error);}};
   // Suppresses lifecycle transitions and hands off first. If that throws, the window is shown
   // again and the error reported. Only the stable channel with no installed tag queries the
   // latest release here. An installed stable build or any preview channel goes straight to
   // verification and launch.
   Button("PlayButton").Click+=async delegate{
    try{
     Action before=AppLifecycle.Current==null?null:AppLifecycle.Current.SuppressTransitions();
     try{if(before!=null)before();HandOff(false);}catch(Exception error){Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();Fail(error);return;} 
     busy=true;Refresh();
     Release check=!PreviewChannel && installed.Length==0 ? await client.Latest(lifetime.Token) : null;
     bool updateNeeded=!PreviewChannel && check!=null && check.IsNewerThan(installed);
     Release next=updateNeeded ? check : null;
     // With stable selected, nothing installed and no release found, there is nothing to launch.
     // The handler opens settings on tab 0, posted through AppLifecycle when possible, otherwise
     // by selecting it on the existing page.
     if(!PreviewChannel && installed.Length==0 && check==null){
      SetStatus("Live TSFP data must be installed before you can play.");
      Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();
      if(!AppLifecycle.Post(delegate{ShowSettings(0);}))settings.Select(0);
      return;}
     // busy is cleared before verification so that step is not blocked by it, and cleared again
     // afterwards. The window is brought forward if a crash was recorded during the run.
     if(!updateNeeded){busy=false;await VerifyAndLaunchAsync();
      busy=false;if(pendingCrash){Window.WindowState=WindowState.Normal;Window.Activate();}return;}
     SetStatus("An update is required today to stay on the supported build. Downloading v"+FormatVersion(next.Tag)+"…");SetUpdatePresentation(UpdatePresentationState.Update,"Downloading v"+FormatVersion(next.Tag)+"…");
     // Creating updateStop here is what lets the pause button and the Closing handler cancel this
     // download. The using block disposes it, and the finally block resets the field to null.
     using(updateStop=new CancellationTokenSource())await Updater.CheckAndUpdateAsync(next,root,updateStop.Token,delegate(string value,double amount){Bar.IsIndeterminate=false;Bar.Value=amount;SetStatus(value);});
     busy=false;await VerifyAndLaunchAsync();
     busy=false;
     if(pendingCrash){Window.WindowState=WindowState.Normal;Window.Activate();}
    }catch(OperationCanceledException){busy=false;SetUpdatePresentation(UpdatePresentationState.Update);if(closeAfterTransfer){SetStatus("Download paused. Closing launcher…");lifetime.Cancel();Window.Close();}else{SetStatus("Download cancelled.");Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();}}
    catch(Exception error){busy=false;Window.Show();Fail(error);}finally{updateStop=null;Window.IsEnabled=true;closeAfterTransfer=false;busy=false;Refresh();}
   };
   // Marks the launcher busy for the scan so closing and page switches are refused until the
   // import finishes or fails.
   Button("ImportButton").Click+=async delegate{
    busy=true;Refresh();
    try{
     SetStatus("Scanning game files…");Bar.IsIndeterminate=true;
     // Progress messages drive the bar as a flag rather than a percentage: an empty message sets
     // 0, any other sets 100.
     string data=await Core.ImportAsync(delegate(string value){Bar.IsIndeterminate=false;Bar.Value=value.Length==0?0:100;SetStatus(value);});
     GameDataTransactions.ReportCommitWarning(data,null,root);
     Core.ClearSatisfiedTextureRestore(root);
     SetStatus("Verified and imported successfully.");
    }catch(Exception error){Fail(error);}
    busy=false;Refresh();
   };
   Button("FolderButton").Click+=async delegate{
    try{
     // Installs the side-by-side launcher copy into root; errors are reported through Fail and the
     // state refreshed afterwards.
     await SideBySideLauncher.Install(root);
     SetStatus("TSFP Launcher is free for future updates on this side-by-side build.");
    }catch(Exception error){Fail(error);}
    busy=false;Refresh();
   };
   // The forced variant of the same check that a channel change runs.
   Button("CheckButton").Click+=async delegate{
    try{await CheckAllAsync(true);}catch(Exception error){Fail(error);}
   };
   Button("UpdateButton").Click+=async delegate{
    // Ignored while a check is running or when no lifecycle object exists.
    if(AppLifecycle.Current==null||checking)return;
    // If the long-operation slot cannot be taken, the first callback reports that another launcher
    // did the work, and a normal check runs instead. This return happens before the try, so
    // EndLongOperation is not called for a slot never taken.
    if(!AppLifecycle.Current.TryBeginLongOperation(delegate(){SetStatus("Another launcher finished installed content work first.");},delegate(){})){await CheckAllAsync(false);return;}
    try{
     Action before=AppLifecycle.Current.SuppressTransitions();try{before();}catch(Exception error){Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();Fail(error);return;}busy=true;Refresh();
     // Reuses the release found by the last check; only when none is cached does it ask the
     // server.
     Release next=available ?? (await client.Latest(lifetime.Token));
     SetStatus(PreviewChannel?"Checking the game channel…":"Checking TSFP packages and providers…");
     // Preview channels skip the context report entirely. report is then null, so every later use
     // guards on PreviewChannel or report!=null.
     Contexts.Report report=PreviewChannel?null:await Core.CheckContextsAsync(delegate(string value){});
     Release game=PreviewChannel?null:report.RequiredGameUpdate;
     Release launcher=PreviewChannel?null:report.OptionalLauncherUpdate;
     // For preview, pending means the fetched release is newer than the installed tag. For stable,
     // it requires the report's package channel to be current and its state FreePatchReady. For
     // example, a stable ProviderUpdateRequired state leaves pending false and falls to the
     // provider branch below.
     bool pending=PreviewChannel?next.IsNewerThan(installed):report.PackageChannel==ContextStore.Current && report.State==Contexts.UpdateState.FreePatchReady;
     // A required migration routes to the maintenance page in migration mode instead of updating.
     if(!pending && report!=null && report.MigrationRequired){
      SetStatus(report.Message);
      Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();
      recoveryText.Text=report.Message;
      SetMaintenancePurpose(MaintenancePurpose.Migration,null);
      ShowMaintenance(false);
      return;
     }
     if(!pending && report!=null && report.State==Contexts.UpdateState.ProviderUpdateRequired){
      SetStatus(report.Message);Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();
      SetProviderRecovery(report.Message);
      return;
     }
     // Incomplete package metadata only reports the message; nothing is downloaded.
     if(!pending && report!=null && report.State==Contexts.UpdateState.PackageMetadataIncomplete){SetStatus(report.Message);Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();return;}
     // With nothing pending, the state shows NotInstalled only for stable with no installed tag,
     // and Ready otherwise.
     if(!pending){SetUpdatePresentation(installed.Length==0&&!PreviewChannel?UpdatePresentationState.NotInstalled:UpdatePresentationState.Ready);SetStatus("You already have the latest version.");return;}
     // Preview updates download the fetched release directly with the same cancellable progress
     // pattern as Play.
     if(PreviewChannel){SetStatus("Downloading v"+FormatVersion(next.Tag)+"…");using(updateStop=new CancellationTokenSource()){SetUpdatePresentation(UpdatePresentationState.Update,"Downloading v"+FormatVersion(next.Tag)+"…");await Updater.CheckAndUpdateAsync(next,root,updateStop.Token,delegate(string value,double amount){Bar.IsIndeterminate=false;Bar.Value=amount;SetStatus(value);});}SetUpdatePresentation(UpdatePresentationState.Ready);}
     else if(report.State==Contexts.UpdateState.InstallerSelfUpgradeAvailable){
      SetUpdatePresentation(UpdatePresentationState.Ready,report.Message);
      if(AppLifecycle.Current.TryCommitSideBySide()){
       SetStatus(report.Message+" Launching upgraded installer…");
       await SideBySideLauncher.Spawn(root);SkipClose=true;Close();
      }else SetStatus("Installer upgrade available after the current update finishes.");
     }else{SetStatus((game==null?"Installing free package metadata…":"Downloading v"+FormatVersion(game.Tag)+"…"));using(updateStop=new CancellationTokenSource()) await Core.ApplyContextUpdateAsync(game,delegate(string value,double amount){Bar.IsIndeterminate=false;Bar.Value=amount;SetStatus(value);})("Installed your purchased TSFP modes/special effects context. Save data paths were not changed.");SetUpdatePresentation(UpdatePresentationState.Ready);}
     // Every path that reaches here has applied an update, so the game is verified and launched.
     busy=false;await VerifyAndLaunchAsync();
     busy=false;
     if(pendingCrash){Window.WindowState=WindowState.Normal;Window.Activate();}
    }catch(OperationCanceledException){busy=false;SetUpdatePresentation(UpdatePresentationState.Update);if(closeAfterTransfer){SetStatus("Download paused. Closing launcher…");lifetime.Cancel();Window.Close();}else{SetStatus("Download cancelled.");Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();}}
    catch(Exception error){busy=false;Window.Show();Fail(error);}finally{updateStop=null;Window.IsEnabled=true;closeAfterTransfer=false;busy=false;AppLifecycle.Current.EndLongOperation();Refresh();}
   };
   Button("RollbackButton").Click+=delegate{
    // Anything but an explicit Yes leaves the installed release untouched.
    if(MessageBox.Show(Window,"Restore the previous installed release? Your game data, saves and settings will be kept.","Restore previous release",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
    try{HandOff(true);}catch(Exception error){Fail(error);}
   };
   Button("SavesNav").Click+=delegate{ShowSaves();};
   // Support and community buttons open external pages through Open.
   Button("SupportNav").Click+=delegate{Open("https://github.com/example-org/example-repo/issues");};
   Button("DiscordNav").Click+=delegate{Open("https://discord.gg/example");};
   Button("JoinDiscordButton").Click+=delegate{Open("https://discord.gg/example");};
   Button("LogsButton").Click+=delegate{OpenFolder(".launcher");};
   // A pending crash skips the startup check: it selects settings tab 2 and hands off. Otherwise
   // this fetches the latest release and, on stable, the context report, then downloads, routes to
   // recovery, or reports ready. The finally block allows transitions again unless a crash is
   // pending or the window is closing after a paused download.
   Window.Loaded+=async delegate{
    if(pendingCrash){settings.Select(2);HandOff(false);return;}
    Action startupBefore=AppLifecycle.Current==null?null:AppLifecycle.Current.SuppressTransitions();
    // Without a lifecycle object there are no transitions to suppress, so the launcher version is
    // shown as ready instead.
    if(startupBefore!=null){try{startupBefore();}catch(Exception error){Fail(error);return;}}else SetStatus("TSFP Launcher "+Core.LauncherVersion()+" ready");
    busy=true;Refresh();
    try{
     SetStatus("Checking for downloads…");Bar.IsIndeterminate=false;Bar.Value=0;
     Release next=await client.Latest(lifetime.Token);
     SetStatus("Checking TSFP packages and providers…");
     Contexts.Report report;
     if(PreviewChannel)report=null;else{report=await Core.CheckContextsAsync(delegate(string value){});}
     busy=false;
     Release game=report==null?null:report.RequiredGameUpdate;
     Release launcher=report==null?null:report.OptionalLauncherUpdate;
     // On load a preview channel always downloads the latest release, and stable downloads only
     // when it is newer than the installed tag. The status wording depends on whether the release
     // is actually newer, and the game launches after installing.
     if(PreviewChannel || next.IsNewerThan(installed)){
      SetStatus(next.IsNewerThan(installed)?"TSFP v"+FormatVersion(next.Tag)+" is downloading automatically…":"New preview available. Downloading v"+FormatVersion(next.Tag)+"…");
      SetUpdatePresentation(UpdatePresentationState.Update,"Downloading v"+FormatVersion(next.Tag)+"…");
      sessionTimer.Start();
      using(updateStop=new CancellationTokenSource()) await Updater.CheckAndUpdateAsync(next,root,updateStop.Token,delegate(string value,double progress){Bar.IsIndeterminate=false;Bar.Value=progress;SetStatus(value);});
      SetStatus("Update installed. Launching…");await LaunchGameAsync();
     }else if(report.MigrationRequired){
      SetStatus(report.Message);Window.Show();busy=false;Refresh();
      recoveryText.Text=report.Message;
      SetMaintenancePurpose(MaintenancePurpose.Migration,null);
      ShowMaintenance(false);
     }else if(report.State==Contexts.UpdateState.ProviderUpdateRequired){
      SetStatus(report.Message);Window.Show();busy=false;SetProviderRecovery(report.Message);Refresh();
     }else{
      // A ready free patch is announced but not applied on load; applying it goes through the
      // Update button.
      if(report.State==Contexts.UpdateState.FreePatchReady){
       SetStatus(report.Message);Window.Show();Window.WindowState=WindowState.Normal;Window.Activate();
       SetUpdatePresentation(UpdatePresentationState.Ready,report.Message);
       busy=false;Refresh();
       return;
      }
      busy=false;Refresh();SetUpdatePresentation(installed.Length==0 && !PreviewChannel?UpdatePresentationState.NotInstalled:UpdatePresentationState.Ready);
      SetStatus(installed.Length==0 && !PreviewChannel?"Live TSFP metadata is available up to "+Core.LimitText(next.Name)+", but live data must be installed first.":"TSFP "+Core.LimitText(next.Version)+" is installed and current.");
      // Stable with nothing installed opens the install snapshot flow so live data can be
      // supplied.
      if(installed.Length==0&&!PreviewChannel){Window.Show();Window.WindowState=WindowState.Normal;SettingsFlow.OpenInstallSnapshot(Window,root,settings);}
     }
    }catch(OperationCanceledException){SetUpdatePresentation(UpdatePresentationState.Update);if(closeAfterTransfer){SetStatus("Download paused. Closing launcher…");lifetime.Cancel();Window.Close();}else{SetStatus("Download cancelled.");busy=false;Window.Show();Refresh();}}
    catch(Exception error){busy=false;Window.Show();Fail(error);}
    finally{updateStop=null;Refresh();if(!pendingCrash && !closeAfterTransfer && AppLifecycle.Current!=null)AppLifecycle.Current.AllowTransitions();}
   };
   // While busy and not handing off, closing is refused. If a download is running, its
   // cancellation is requested with closeAfterTransfer set, and the download's cancel handler then
   // closes the window. Otherwise the user is asked to wait.
   Window.Closing+=delegate(object s,System.ComponentModel.CancelEventArgs e){if(busy && !handingOff){e.Cancel=true;var value=updateStop;if(value!=null){closeAfterTransfer=true;value.Cancel();SetStatus("Pausing download before closing…");}else SetStatus("Please let the current operation finish before closing the launcher.");}};
  }
  /// <summary>
  /// Refused while busy or while the real game runs. The page is built lazily and kept between
  /// visits. A negative tab leaves the current tab selected.
  /// </summary>
  public void ShowSettings(int tab=-1){
   if(busy||(!previewMode&&Core.GameRunning())){SetStatus("Close the game before editing settings.");return;}
   try{
    if(settings==null){settings=new SettingsPage(Window.Resources,root,previewMode);
     // Texture work sets the launcher-wide busy flag, so closing and other pages are blocked while
     // it runs.
     settings.TextureBusyChanged+=delegate(bool value){busy=value;Refresh();};
     settings.Saved+=delegate{SetStatus("Settings saved.");Refresh();};
     // Cancelling discards the page instance, so the next ShowSettings builds a fresh one without
     // the unsaved edits.
     settings.Cancelled+=delegate{ShowHome();Find<ContentControl>("SettingsHost").Content=null;settings=null;SetStatus("Unsaved settings discarded.");};
     Find<ContentControl>("SettingsHost").Content=settings.View;}
    if(tab>=0)settings.SelectTab(tab);
    Find<ContentControl>("SavesHost").Visibility=Visibility.Collapsed;
    Find<Grid>("CommandCenter").Visibility=Visibility.Collapsed;
    Find<ContentControl>("SettingsHost").Visibility=Visibility.Visible;Find<ContentControl>("MaintenanceHost").Visibility=Visibility.Collapsed;Find<ContentControl>("NewsHost").Visibility=Visibility.Collapsed;Find<ContentControl>("VersionsHost").Visibility=Visibility.Collapsed;SelectNavigation("SettingsNav");settings.CheckTexturesIfOptedIn();}catch(Exception error){Fail(error);}
  }
  /// <summary>
  /// Dismissing the settings prompt before hiding it keeps a stale prompt from showing when
  /// settings reopens.
  /// </summary>
  void ShowHome(){Find<ContentControl>("SavesHost").Visibility=Visibility.Collapsed;if(settings!=null)settings.DismissPrompt();Find<ContentControl>("SettingsHost").Visibility=Visibility.Collapsed;Find<Grid>("CommandCenter").Visibility=Visibility.Visible;Find<ContentControl>("MaintenanceHost").Visibility=Visibility.Collapsed;Find<ContentControl>("NewsHost").Visibility=Visibility.Collapsed;Find<ContentControl>("VersionsHost").Visibility=Visibility.Collapsed;SelectNavigation("HomeNav");
  }
  /// <summary>
  /// Runs through TryStart and reloads the history from page 1 every time the page is shown.
  /// </summary>
  public void ShowGameVersions(){TryStart(async delegate{
   Find<ContentControl>("SavesHost").Visibility=Visibility.Collapsed;
   if(settings!=null)settings.DismissPrompt();
   Find<ContentControl>("SettingsHost").Visibility=Visibility.Collapsed;
   Find<ContentControl>("MaintenanceHost").Visibility=Visibility.Collapsed;
   Find<ContentControl>("NewsHost").Visibility=Visibility.Collapsed;
   Find<Grid>("CommandCenter").Visibility=Visibility.Collapsed;
   Find<ContentControl>("VersionsHost").Content=versionsPage.View;
   Find<ContentControl>("VersionsHost").Visibility=Visibility.Visible;
   SelectNavigation("GameVersionsButton");
   await RefreshGameVersions(true);
  });}
  /// <summary>
  /// A reset or an empty list clears the rows and restarts at page 1; otherwise the next page is
  /// appended. Pages hold 20 releases. Rows are numbered from the current count, so with 3 rows
  /// loaded the next is "04. name". A duplicate tag is skipped without using a number. The previous
  /// selection is restored by tag.
  /// </summary>
  async Task RefreshGameVersions(bool reset){
   bool rfn=reset||versionsPage.Items.Count==0;
   if(rfn){versionsPage.SetBusy("Loading versions…");nextVersionsPage=1;}
   availableBuildRows.Visibility=Visibility.Visible;availableBuildCards.Visibility=Visibility.Collapsed;
   VersionsPage.VersionRow[] previous=rfn?null:versionsPage.Items.ToArray();
   int pg=nextVersionsPage;
   versionsStop=new CancellationTokenSource();
   try{
    Release[] loaded=await client.Releases(pg,20,versionsStop.Token);
    string preserve=versionsPage.SelectedTag;
    if(rfn){availableBuildRows.Items.Clear();versionsPage.Items.Clear();}
    // A short page marks the history complete and keeps the page number. For example, 20 results
    // advance nextVersionsPage from 1 to 2, while 7 results stop paging.
    if(loaded.Length<20)versionsPage.MarkHistoryComplete();else nextVersionsPage++;
    foreach(Release item in loaded){
     string name=item.Name;
     // Blank names fall back to "Version " plus the tag, cut to 80 characters.
     if(string.IsNullOrWhiteSpace(name))name="Version "+Core.LimitText(item.Tag,80);
     string size=item.Size>0?" ("+Core.Bytes(item.Size)+")":"";
     string row=((versionsPage.Items.Count+1).ToString("00"))+". "+Core.LimitText(name,80);
     var ex=versionsPage.Items;
     if(ex.Any(delegate(VersionsPage.VersionRow candidate){
      return candidate.Release!=null&&candidate.Release.Tag==item.Tag;}))continue;
     availableBuildRows.Items.Add(name+size);
     ex.Add(new VersionsPage.VersionRow(row,item,item.IsNewerThan(installed),
      string.Equals(item.Tag,installed,StringComparison.Ordinal)));
    }
    VersionsPage.VersionRow[] view=versionsPage.ApplyFilter();
    versionsPage.RestoreSelection(preserve);
    // Cancellation is ignored silently. Other failures are shown inside the page rather than
    // through Fail.
    if(!versionsPage.LoadedAny)versionsPage.MarkEmpty("No versions are available.");
   }catch(OperationCanceledException){}
   catch(Exception ex){versionsPage.MarkLoadFailed("Could not load versions:\n"+Core.Safe(ex.Message));}
   finally{versionsStop=null;}
  }
  /// <summary>
  /// Does nothing while a check runs or with no release selected. The last download argument is
  /// true only when no release is installed yet. After installing, it records the tag as applied,
  /// refreshes the presentation, then verifies and launches. The finally block re-enables the page
  /// actions whatever happened.
  /// </summary>
  async Task InstallSelectedVersion(){
   try{
    VersionsPage.VersionRow item=versionsPage.SelectedRow;
    if(checking||item==null||item.Release==null)return;
    Release release=item.Release;busy=true;Refresh();versionsPage.DisableActions();
    SetStatus("Preparing "+Core.LimitText(release.Name,120)+"…");sessionTimer.Start();
    using(updateStop=new CancellationTokenSource())await Updater.CheckAndUpdateAsync(release,root,updateStop.Token,delegate(string value,double progress){Bar.IsIndeterminate=false;Bar.Value=progress;SetStatus(value);},installed.Length==0);
    SetAppliedState(release.Tag,root);
    await RefreshInstalledPresentationAsync();busy=false;await VerifyAndLaunchAsync();
   }catch(OperationCanceledException){SetStatus("Download cancelled.");}
   catch(Exception ex){Fail(ex);}
   finally{updateStop=null;if(versionsPage!=null){versionsPage.EnableActions();versionsPage.RefreshView();}busy=false;Refresh();
    if(pendingCrash||closeAfterTransfer){Window.WindowState=WindowState.Normal;Window.Activate();}}
  }
  /// <summary>
  /// Refused while busy or while the real game runs. The page is built once, and its saves are
  /// reloaded on every visit.
  /// </summary>
  void ShowSaves(){
   if(busy||(!previewMode&&Core.GameRunning())){SetStatus("Close the game before managing saves.");return;}
   if(settings!=null)settings.DismissPrompt();
   if(savesPage==null){
    savesPage=new SavesPage(root,previewMode,false);
    savesPage.OpenFolder+=rel=>OpenFolder(rel);
    // The folder is created first so the shell always has a directory to open.
    savesPage.OpenSaveLocation+=path=>{Directory.CreateDirectory(path);Process.Start(new ProcessStartInfo(path){UseShellExecute=true});};
    // Returns the chosen path, or null when the dialog is dismissed.
    savesPage.PickSaveFolder=async delegate{using(var d=new WF.FolderBrowserDialog{Description="Choose an empty folder or an existing TimeSplitters save folder."})return d.ShowDialog()==WF.DialogResult.OK?d.SelectedPath:null;};
    savesPage.BusyChanged+=delegate(bool value){busy=value;Refresh();};
    Find<ContentControl>("SavesHost").Content=savesPage.View;}
   savesPage.Reload();
   Find<Grid>("CommandCenter").Visibility=Visibility.Collapsed;Find<ContentControl>("SettingsHost").Visibility=Visibility.Collapsed;Find<ContentControl>("MaintenanceHost").Visibility=Visibility.Collapsed;Find<ContentControl>("NewsHost").Visibility=Visibility.Collapsed;Find<ContentControl>("VersionsHost").Visibility=Visibility.Collapsed;Find<ContentControl>("SavesHost").Visibility=Visibility.Visible;SelectNavigation("SavesNav");
  }
  void SelectNavigation(string active){
   // Only names in this list are highlighted. Passing "GameVersionsButton" therefore leaves every
   // listed button unhighlighted.
   foreach(string name in new[]{"HomeNav","NewsNav","SettingsNav","RepairNav","SavesNav"}){bool selected=name==active;Button(name).Background=selected?new SolidColorBrush(Color.FromRgb(29,58,85)):Brushes.Transparent;Button(name).Foreground=new SolidColorBrush(selected?Color.FromRgb(134,205,255):Color.FromRgb(223,233,242));}
  }
  /// <summary>
  /// Notes load only once. newsReady is set before the download so repeat visits during loading do
  /// not start another. A failure resets it so the next visit retries, and the wrapped error
  /// surfaces through TryStart. Cancellation is rethrown unchanged.
  /// </summary>
  public void ShowNews(){TryStart(async delegate{
   Find<ContentControl>("SavesHost").Visibility=Visibility.Collapsed;
   if(settings!=null)settings.DismissPrompt();
   Find<ContentControl>("SettingsHost").Visibility=Visibility.Collapsed;
   Find<ContentControl>("MaintenanceHost").Visibility=Visibility.Collapsed;
   Find<ContentControl>("VersionsHost").Visibility=Visibility.Collapsed;
   Find<Grid>("CommandCenter").Visibility=Visibility.Collapsed;
   Find<ContentControl>("NewsHost").Content=newsPage.View;
   Find<ContentControl>("NewsHost").Visibility=Visibility.Visible;SelectNavigation("NewsNav");
   if(newsReady)return;
   newsReady=true;newsPage.SetBusy("Checking GitHub…");
   newsStop=new CancellationTokenSource();
   try{Release latest=await client.Latest(newsStop.Token);newsPage.Show(NewsComposer.Compose(latest,NewsGameVersion,newsLauncherText.Text,false),NewsComposer.IsWarning(latest,NewsGameVersion));}
   catch(OperationCanceledException){throw;}
   catch(Exception error){newsReady=false;throw new InvalidOperationException("Could not download update notes:\n"+Core.Safe(error.Message));}
   finally{newsStop=null;}});
  }
  /// <summary>
  /// Known issues refresh only in real mode, when idle, and while the news page is shown in a
  /// visible, non-minimized window.
  /// </summary>
  bool KnownIssuesVisible(){
   return !previewMode&&!busy&&newsPage!=null&&Window.IsVisible&&Window.WindowState!=WindowState.Minimized&&Find<ContentControl>("NewsHost").Visibility==Visibility.Visible;
  }
  internal async Task RefreshKnownIssues(bool force){
   if(!KnownIssuesVisible())return;
   Issue[] issues;
   // Fetches from the network when forced, never fetched (MinValue), or due; otherwise the cached
   // file is read. After a fetch at time T, calls before T plus 30 minutes use the file.
   if(force||issuesNextCheckUtc==DateTime.MinValue||DateTime.UtcNow>=issuesNextCheckUtc){
    // Each request gets a 30-second timeout. The finally block clears issuesStop only if no newer
    // request has replaced it, and always disposes this source.
    var cancel=new CancellationTokenSource(TimeSpan.FromSeconds(30));issuesStop=cancel;
    try{
     Entitlement entitlement=await Core.EntitlementAsync();
     issues=await client.KnownIssues(installed,"",AppVersion.Number,
      System.Environment.OSVersion.VersionString,
      AppVersion.Text(),cancel.Token,entitlement.ChangesTexturesOnly);
     // Saving the fetched list is what lets later calls within the 30-minute window load it from
     // disk.
     Issue.Save(issues,UpdateCheckClient.IssuesPath(root));
     issuesNextCheckUtc=DateTime.UtcNow.AddMinutes(30);
    }finally{if(Object.ReferenceEquals(issuesStop,cancel))issuesStop=null;cancel.Dispose();}
   }
   else issues=Issue.Load(UpdateCheckClient.IssuesPath(root));
   newsPage.SetKnownIssues(issues);
  }
 }
}
