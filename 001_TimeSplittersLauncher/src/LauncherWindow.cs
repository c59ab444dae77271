/*
 * Builds the main launcher window from an embedded XAML resource, looks up its named controls
 * through Find, and wires every button and window event in the constructor. Pages are created
 * lazily on first use and shown by toggling which host is visible, so only one of the command
 * centre, settings, saves, maintenance, news and version hosts shows at a time. Shared flags such
 * as busy, gameMonitoring and handingOff decide which actions may run and whether the window may
 * close. Version history is fetched and a chosen entry installed by the versions page code in
 * LauncherWindow.Versions.cs.
 */
using System; using System.Diagnostics;
using System.IO; using System.Linq; using System.Net.Http; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Threading; using System.Threading.Tasks; using System.Web.Script.Serialization; using System.Windows; using System.Windows.Controls; using System.Windows.Markup; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Input; using System.Windows.Navigation; using System.Windows.Threading;

namespace TimeSplitters.Launcher {
 public sealed partial class LauncherWindow {
  public readonly Window Window;
  [DllImport("shell32.dll", CharSet=CharSet.Unicode)]
  static extern int SHFileOperationW(ref FileOperation operation);
  /// <summary>
  /// Sends a single file to the Recycle Bin through the shell, throwing IOException when the call
  /// fails or the operation reports it was aborted.
  /// </summary>
  static void RecycleFile(string path) {
   // The shell call takes a list of names ended by an extra null, so two terminators are appended.
   // The path is made absolute so it does not depend on the process's current directory.
   var operation=new FileOperation{Function=3,From=Path.GetFullPath(path)+"\0\0",Flags=1108};
   int result=SHFileOperationW(ref operation);
   if(result!=0 || operation.Aborted) throw new IOException("Windows could not move "+Path.GetFileName(path)+" to the Recycle Bin (error "+result+").");
  }

  readonly string root;
  readonly bool previewMode;
  readonly CancellationTokenSource lifetime=new CancellationTokenSource();
  readonly GameChannelPickerPage channelPicker=new GameChannelPickerPage();
  /// <summary>
  /// Number of the next history page to request; it is reset to 1 on a full refresh and advanced
  /// after each page is merged.
  /// </summary>
  int nextVersionsPage=1;
  string newsContext="";
  string installed="";
  // Internal so the appearance page can read the actual catalogue.
  internal Release[] AppearanceCatalog=new Release[0];
  internal string AppearancePrimary="PlayButton";
  internal LauncherAppearance Appearance;
  internal bool AppearanceOffline;
  readonly ReleaseClient client;
  Release available;
  SettingsPage settings;
  SavesPage savesPage;
  MaintenancePage repairPage;
  MaintenancePage diagnosticsPage;
  MaintenanceArea maintenanceArea;
  WhatsNewPage newsPage;
  GameVersionsPage versionsPage;
  CancellationTokenSource versionsStop;
  CancellationTokenSource newsStop;
  CancellationTokenSource issuesStop;
  DateTime issuesNextCheckUtc;
  DispatcherTimer issuesTimer;
  bool newsReady;
  VerificationResult gameVerification;
  VerificationResult launcherVerification;
  bool diagnosticsReady;
  bool pendingCrash;
  bool gameMonitoring;
  DispatcherTimer sessionTimer;
  DispatcherTimer releaseTimer;
  readonly ReleaseCheckSchedule releaseChecks;
  CancellationTokenSource maintenanceStop;
  CancellationTokenSource updateStop;
  Func<Task> retryOperation;
  bool closeAfterTransfer;
  bool busy, checking, handingOff;
  bool validData;
  bool gameInstalled;
  bool? displayedDataVerified;
  UpdatePresentationState? updatePresentation;
  ConsolePage consolePage;
  TextureUpdateCheck textureUpdatesState;
  bool closed;
  /// <summary>
  /// Returns null when the name is missing from the loaded XAML or names a control of another type,
  /// so the wrappers below fail on first use in that case.
  /// </summary>
  T Find<T>(string name) where T:class { return Window.FindName(name) as T; }
  Button Button(string name) { return Find<Button>(name); }
  void Text(string name,string value) { Find<TextBlock>(name).Text=value; }
  ProgressBar Bar { get { return Find<ProgressBar>("OperationProgress"); } }
  string SelectedGameChannel { get { return channelPicker.Selected; } }
  /// <summary>
  /// Any channel other than "stable" counts as a preview channel.
  /// </summary>
  bool PreviewChannel { get { return SelectedGameChannel != "stable"; } }
  void SetChannels(Release[] releases,string selected) {
   // The same list also feeds the appearance page, which is refreshed so it shows the new
   // catalogue.
   AppearanceCatalog=releases;
   channelPicker.SetReleases(releases,selected,null);
   if(Appearance!=null) Appearance.RefreshState();
  }
  string NewsGameVersion {
   // Uses the installed tag when known, "Unversioned" when the game is present without a tag, and
   // otherwise an empty string.
   get { return installed.Length>0 ? installed : gameInstalled ? "Unversioned" : ""; }
  }
  void TextureCheckChanged() {
   // Changes can still be posted after the window has closed; the closed flag makes them do
   // nothing.
   if(closed) return;
   var status=Find<TextBlock>("TextureUpdateStatus");
   status.Text=textureUpdatesState.Status;
   status.ToolTip=textureUpdatesState.Details;
   // An empty status hides the line instead of leaving a blank gap.
   status.Visibility=status.Text.Length>0 ? Visibility.Visible : Visibility.Collapsed;
   if(settings!=null) settings.RefreshTextureCheck();
  }
  /// <summary>
  /// Finishes a texture installation that an earlier run left staged in the texture work folder
  /// (TexturePack.Recover keeps a committed one and rolls back the rest), so the game never starts
  /// on a half-applied pack. It waits while an operation or the game runs, and the next activation
  /// tries again.
  /// </summary>
  async Task ApplyPendingTexturesBeforeLaunch() {
   if(busy || checking || !Directory.Exists(Core.PathIn(root,".launcher/texture-install")) || Core.GameRunning(root)) return;
   busy=true; Refresh();
   try { if(await Task.Run(()=>TexturePack.Recover(root))) SetStatus("An interrupted texture installation was rolled back. Your previous textures are kept."); }
   catch(Exception error) { Program.Log(root,"Texture recovery deferred: "+error.GetType().Name); }
   finally { busy=false; Refresh(); }
  }
  public void SetStatus(string value) { Text("StatusText",LocalReleaseSource.Decorate(value)); if(Appearance!=null) Appearance.RefreshState(); }
  public LauncherWindow(string path,bool preview):this(path,preview,new ReleaseClient()) {}
  internal LauncherWindow(string path,bool preview,ReleaseClient releaseClient,ReleaseCheckSchedule checks=null) {
   AppearanceOffline=OfflineSession.Enabled;
   // A fresh schedule is used unless one is injected.
   root=path; previewMode=preview; client=releaseClient; releaseChecks=checks ?? new ReleaseCheckSchedule();
   using(var reader=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.xaml"))
    Window=(Window)XamlReader.Load(reader);
   textureUpdatesState=new TextureUpdateCheck(root);
   // Handled through Ui.Post rather than directly, so the labels are updated by the posted
   // callback.
   textureUpdatesState.Changed += delegate { Ui.Post(TextureCheckChanged); };
   Window.Resources.MergedDictionaries.Add(PageTheme.Resources());
   Find<ContentControl>("GameChannelPickerHost").Content=channelPicker.View;
   channelPicker.SetReleases(new Release[0],GameChannels.Read(root),GameChannels.ReadPreviewTrack(root));
   ShowUpdateState(UpdatePresentationState.Checking);
   Find<Grid>("CommandCenter").SizeChanged += delegate(object s,SizeChangedEventArgs e){
    // Keeps the third row between 144 and 228 pixels and gives it what remains after 460. A
    // 700-pixel grid gives min(228, 240) = 228; a 560-pixel grid gives max(144, 100) = 144.
    Find<Grid>("CommandCenter").RowDefinitions[2].Height=new GridLength(Math.Max(144,Math.Min(228,e.NewSize.Height-460)));
   };
   WindowTheme.Attach(Window);
   using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher.ico"))
    Window.Icon=BitmapFrame.Create(stream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
   Text("LauncherVersionLabel","TSFP  /  COMMUNITY PC PROJECT  /  LAUNCHER v1.8.4"+(LocalReleaseSource.Active ? "  /  TEST-ONLY LOCAL RELEASE SOURCE" : ""));
   // Each image resource is optional. When a stream is missing, the matching fallback panels stay
   // visible.
   using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-logo.png")) if(stream!=null) {
    var logo=BitmapFrame.Create(stream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
    logo.Freeze();
    Find<Image>("SidebarLogo").Source=logo;
    Find<Image>("HeroTitle").Source=logo;
    Find<Image>("HeroTitle").Visibility=Visibility.Visible;
    Find<StackPanel>("HeroTitleFallback").Visibility=Visibility.Collapsed;
    var subtitle=new CroppedBitmap(logo,new Int32Rect(263,150,228,22));
    subtitle.Freeze();
    Find<Image>("SidebarSubtitle").Source=subtitle;
    Find<StackPanel>("SidebarBrand").Visibility=Visibility.Visible;
    Find<StackPanel>("SidebarBrandFallback").Visibility=Visibility.Collapsed;
   }
   using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-banner.png")) if(stream!=null) {
    var banner=BitmapFrame.Create(stream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
    banner.Freeze();
    Find<Image>("HeroPhoto").Source=banner;
    Find<Border>("HeroBanner").Visibility=Visibility.Visible;
    Find<Grid>("HeroFallback").Visibility=Visibility.Collapsed;
   }
   using(var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("launcher-backdrop.png")) if(stream!=null) {
    var backdrop=BitmapFrame.Create(stream,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
    backdrop.Freeze();
    Find<Image>("HeroBackdrop").Source=backdrop;
   }
   Refresh();
   Button("SettingsNav").Click += delegate { ShowSettings(); };
   Button("HomeNav").Click += delegate { ShowHome(); };
   Button("RepairNav").Click += delegate { ShowMaintenance(false); };
   Button("NewsNav").Click += delegate { ShowNews(); };
   Button("ReleaseNotesButton").Content="What's new";
   Button("ReleaseNotesButton").Click += delegate { ShowNews(); };
   Button("GameVersionsButton").Click += delegate { ShowVersions(); };
   Button("PauseDownloadButton").Click += delegate { if(updateStop!=null) updateStop.Cancel(); };
   // The operation is read once at the start, so a later reassignment of retryOperation cannot
   // change what this click runs. The click is ignored while another operation is busy.
   Button("RetryButton").Click += async delegate(object s,RoutedEventArgs e) {
    var operation=retryOperation;
    if(operation==null || busy) return;
    Find<Grid>("OperationPage").Visibility=Visibility.Collapsed;
    Find<Button>("RetryButton").Visibility=Visibility.Collapsed;
    if(consolePage!=null) consolePage.Visibility=Visibility.Collapsed;
    SetStatus("Retrying…");
    Bar.Visibility=Visibility.Visible; Bar.IsIndeterminate=true;
    // The operation takes the busy state itself. Only the success path clears the progress bar and
    // refreshes the buttons here; errors go to Fail.
    try { await operation(); Bar.IsIndeterminate=false; Bar.Visibility=Visibility.Collapsed; SetStatus("Ready."); Refresh(); }
    catch(Exception error) { Bar.IsIndeterminate=false; Fail(error); }
   };
   Button("RecoveryRepairButton").Click += delegate { ShowMaintenance(false); };
   Button("RecoveryLogsButton").Click += delegate { if(!previewMode) OpenFolder(".launcher"); };
   Button("OpenDataButton").Click += delegate { if(!previewMode) OpenFolder("Data"); };
   // Stops every timer and the release schedule, cancels the lifetime token and disposes the
   // client once the window is gone.
   Window.Closed += delegate { closed=true; releaseChecks.Stop(); if(releaseTimer!=null) releaseTimer.Stop(); textureUpdatesState.Dispose(); if(consolePage!=null) consolePage.Dispose(); if(sessionTimer!=null) sessionTimer.Stop(); if(issuesTimer!=null) issuesTimer.Stop(); lifetime.Cancel(); client.Dispose(); };
   // Runs on every activation, but not while handing off or in preview mode.
   Window.Activated += async delegate { if(!previewMode && !handingOff) await ApplyPendingTexturesBeforeLaunch(); };
   // Preview mode fills the UI with sample data and returns early. The real action handlers, the
   // saves and support links, the initial release check on Loaded and the closing guard are
   // therefore never attached.
   if(previewMode) {
    SetChannels(new[]{new Release{Tag="v0.4.0-story-coop.1",Channel="story-coop",ChannelName="Story Co-op Preview"}},"story-coop");
    Text("InstalledLabel","v0.4.0-story-coop.1 (sample)");
    Text("ChannelBadge","●  PREVIEW CHANNEL");
    Text("ReadyTitle", "Ready to play");
    Text("ReadyDescription", "Your game is installed and ready to launch.");
    Text("DataLabel", "●  Verified US Xbox data");
    SetGameDataPresentation(true, true);
    Text("ReleaseTitle", "You're on the latest release.");
    Text("ReleaseDescription", "The installed game is up to date. New releases appear here when published.");
    SetStatus("Ready.");
    Button("PlayButton").IsEnabled=true;
    ShowUpdateState(UpdatePresentationState.Ready);
    SetHomePrimaryAction("PlayButton");
    return;
   } else {
    SetChannels(new Release[0],GameChannels.Read(root));
    // Switching channel reloads the releases for the new channel; any failure goes to Fail.
    channelPicker.Changed += async delegate {
     try { await Check(); } catch(Exception error) { Fail(error); }
    };
    Button("PlayButton").Click += async delegate { try { await Play(); } catch(Exception error) { Fail(error); } };
    Button("ImportButton").Click += async delegate { try { await Import(false); } catch(Exception error) { Fail(error); } };
    Button("FolderButton").Click += async delegate { try { await Import(true); } catch(Exception error) { Fail(error); } };
    Button("CheckButton").Click += async delegate { try { await Check(); } catch(Exception error) { Fail(error); } };
    Button("UpdateButton").Click += async delegate { try { await RetryDownload(); } catch(Exception error) { Fail(error); } };
    // The rollback hand-off starts only after the user confirms with Yes.
    Button("RollbackButton").Click += delegate { if(MessageBox.Show(Window,"Restore the previous installed release? Your game data, saves and settings will be kept.","Restore previous release",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes) try { HandOff(true); } catch(Exception error) { Fail(error); } };
   }
   Button("SavesNav").Click += delegate { ShowSaves(); };
   Button("SupportNav").Click += delegate { Open("https://github.com/example-user/timesplitters-future-perfect-pc/issues"); };
   Button("DiscordNav").Click += delegate { Open(ReleaseClient.DiscordInvite); };
   Button("JoinDiscordButton").Click += delegate { Open(ReleaseClient.DiscordInvite); };
   Button("LogsButton").Click += delegate { OpenFolder(".launcher"); };
   Window.Loaded += delegate(object s,RoutedEventArgs e) {
    if(previewMode) return;
    OnLoaded(s,e);
  };
   // Closing is refused while an operation runs, unless control is being handed off. If a download
   // is running, closeAfterTransfer is set and the download is cancelled so the close can follow
   // once it pauses. Otherwise the user is only told to wait.
   Window.Closing += delegate(object s,System.ComponentModel.CancelEventArgs e) {
    if(busy && !handingOff) {
     e.Cancel=true;
     if(updateStop!=null) {
      closeAfterTransfer=true;
      updateStop.Cancel();
      SetStatus("Pausing download before closing…");
     } else SetStatus("Please let the current operation finish before closing the launcher.");
    }
   };
  }
  public void ShowConsole() {
   // Busy blocks this page unless the busy state comes from monitoring a running game. Index 2 is
   // the console tab of the maintenance area.
   if(busy && !gameMonitoring) return;
   ShowMaintenance(false);
   if(maintenanceArea!=null) maintenanceArea.Tabs.SelectedIndex=2;
  }

  public void ShowSettings(int tab=-1) {
   // Settings cannot be edited while busy or while the game is running; the game check is skipped
   // in preview mode.
   if(busy || (!previewMode && Core.GameRunning())) { SetStatus("Close the game before editing settings."); return; }
   try {
    // The page is built once and reused, so edits survive switching between pages. Cancelling
    // drops it, so the next visit builds a fresh page from saved settings.
    if(settings==null) {
     settings=new SettingsPage(Window.Resources,root,previewMode,textureUpdatesState);
     // The texture work on the settings page sets the window's busy flag directly, which also
     // blocks the other busy-guarded actions.
     settings.TextureBusyChanged += delegate(bool value) { busy=value; Refresh(); };
     settings.Saved += delegate { SetStatus("Settings saved."); Refresh(); };
     settings.Cancelled += delegate {
      ShowHome(); Find<ContentControl>("SettingsHost").Content=null; settings=null;
      SetStatus("Unsaved settings discarded.");
     };
     Find<ContentControl>("SettingsHost").Content=settings.View;
    }
    if(tab>=0) settings.SelectTab(tab);
    Find<ContentControl>("SavesHost").Visibility=Visibility.Collapsed;
    Find<Grid>("CommandCenter").Visibility=Visibility.Collapsed;
    Find<ContentControl>("SettingsHost").Visibility=Visibility.Visible;
    Find<ContentControl>("MaintenanceHost").Visibility=Visibility.Collapsed;
    Find<ContentControl>("NewsHost").Visibility=Visibility.Collapsed;
    Find<ContentControl>("VersionsHost").Visibility=Visibility.Collapsed;
    SelectNavigation("SettingsNav");
   } catch(Exception error) { Fail(error); }
  }

  void ShowHome() {
   Find<ContentControl>("SavesHost").Visibility=Visibility.Collapsed;
   if(settings != null) settings.DismissPrompt();
   Find<ContentControl>("SettingsHost").Visibility=Visibility.Collapsed;
   Find<Grid>("CommandCenter").Visibility=Visibility.Visible;
   Find<ContentControl>("MaintenanceHost").Visibility=Visibility.Collapsed;
   Find<ContentControl>("NewsHost").Visibility=Visibility.Collapsed;
   Find<ContentControl>("VersionsHost").Visibility=Visibility.Collapsed;
   SelectNavigation("HomeNav");
  }
 }
}
