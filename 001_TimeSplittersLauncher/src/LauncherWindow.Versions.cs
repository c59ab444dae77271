/*
 * Wires the launcher window's buttons and its load sequence to async work. It also drives the page
 * that lists published game releases and installs the one a player picks. On load it cleans up
 * after a self-update and runs startup preparation off the UI thread while busy blocks other
 * actions. It then checks for updates, starts the release-check timer, shows and removes result
 * messages left by earlier runs, and polls game sessions every two seconds. The versions page is
 * built once, on first view. Its release list is fetched one page at a time, and versionsStop
 * marks a fetch in flight so overlapping requests are dropped.
 */
#pragma warning disable CS8618
#nullable disable annotations
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
namespace TimeSplitters.Launcher;

public sealed partial class LauncherWindow {
	async void ImportFolderClick(object sender,RoutedEventArgs e) {
		await Import(true);
	}
	async void CheckClick(object sender,RoutedEventArgs e) {
		await Check();
	}
	async void UpdateClick(object sender,RoutedEventArgs e) {
		await RetryDownload();
	}
	async void CheckAgainClick(object sender,RoutedEventArgs e) {
		await Check();
	}
	async void OnLoaded(object sender,RoutedEventArgs e) {
		SelfUpdate.CleanupAfterStartup(root);
		// busy is set before Refresh so the interface shows the blocked state while the game cleanup
		// runs on a worker thread; the finally clears it even if preparation throws.
		busy=true;
		Refresh();
		try {
			await Task.Run(()=>CleanupAfterGameStartup());
		} finally {
			busy=false;
		}
		await textureUpdatesState.StartAfter(Check());
		// The window may have closed during the update check, and stopping here keeps timers from
		// starting on a closed window.
		if(closed) return;
		releaseTimer=new DispatcherTimer{Interval=ReleaseCheckSchedule.WakeInterval};
		releaseTimer.Tick+=ReleaseTimerTick;
		releaseTimer.Start();
		// Each result file is shown once and then deleted so its message does not come back on the
		// next launch; if both exist, the self-update result is set last.
		string lastResult=Core.PathIn(root,".launcher/last-result.txt");
		if(File.Exists(lastResult)) {
			SetStatus(File.ReadAllText(lastResult));
			File.Delete(lastResult);
		}
		string selfLastResult=Core.PathIn(root,".launcher/self-last-result.txt");
		if(File.Exists(selfLastResult)) {
			SetStatus(File.ReadAllText(selfLastResult));
			File.Delete(selfLastResult);
		}
		RecoverGameSession();
		sessionTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(2)};
		sessionTimer.Tick+=SessionRecoveryCheck;
		sessionTimer.Start();
	}
	/// <summary>
	/// The release timer wakes every ReleaseCheckSchedule.WakeInterval. A due check runs only while no
	/// other work runs and the session is online; otherwise the schedule is not asked, so the check
	/// waits for a later wake.
	/// </summary>
	async void ReleaseTimerTick(object sender,EventArgs e) {
		if(closed||handingOff||busy||checking||OfflineSession.Enabled) return;
		if(releaseChecks.Due()) await Check();
	}
	async void RefreshVersionsClick(object sender,RoutedEventArgs e) {
		await RefreshGameVersions(true);
	}
	async void OlderVersionsClick(object sender,RoutedEventArgs e) {
		await RefreshGameVersions(false);
	}
	async void InstallVersionClick(object sender,RoutedEventArgs e) {
		await InstallSelectedVersion();
	}
	public async void ShowVersions() {
		if(busy) return;
		try {
			if(settings!=null) settings.DismissPrompt();
			// The page and its button handlers are attached only on first view, so no handler is
			// ever subscribed twice.
			if(versionsPage==null) {
				versionsPage=new GameVersionsPage(tag=>OpenReleaseLink(ReleaseClient.ReleasesPage+"/tag/"+Uri.EscapeDataString(tag)));
				Find<ContentControl>("VersionsHost").Content=versionsPage.View;
				versionsPage.Refresh.Click+=RefreshVersionsClick;
				versionsPage.Older.Click+=OlderVersionsClick;
				versionsPage.Install.Click+=InstallVersionClick;
				versionsPage.OnGitHub.Click+=delegate{OpenReleaseLink(ReleaseClient.ReleasesPage);};
			}
			Find<ContentControl>("SavesHost").Visibility=Visibility.Collapsed;
			Find<Grid>("CommandCenter").Visibility=Visibility.Collapsed;
			foreach(string host in new[]{"SettingsHost","MaintenanceHost","NewsHost"}) Find<ContentControl>(host).Visibility=Visibility.Collapsed;
			Find<ContentControl>("VersionsHost").Visibility=Visibility.Visible;
			SelectNavigation("HomeNav");
			versionsPage.SetInstalled(previewMode?"v0.2.0-alpha.5":NewsGameVersion);
			versionsPage.SetBusy(busy||checking,Core.GameRunning());
			// Preview mode fills the page with fixed sample releases and returns before any
			// network fetch.
			if(previewMode) {
				versionsPage.SetReleases(new GameReleaseList{
					Releases=new Release[]{
						new Release{Tag="v0.2.0-alpha.6",IsPreview=true,Published="2026-10-17T12:00:00Z",Size=45000000L,Notes="Interface sample.\n\nCompare a published game release with the version reported by a player."},
						new Release{Tag="v0.2.0-alpha.5",IsPreview=true,Published="2026-10-16T12:00:00Z",Size=44000000L,Notes="Interface sample.\n\nEarlier game release for bug reproduction.\nSaves, settings, imported data and launcher files are preserved."}
					},
					HasMore=true
				},true);
				return;
			}
			// Fetches only when no page has loaded yet and no fetch is running, so returning to
			// the page keeps the list already shown.
			if(nextVersionsPage==1&&versionsStop==null) await RefreshGameVersions(true);
		} catch(Exception error) {
			Fail(error);
		}
	}
	async Task RefreshGameVersions(bool reset) {
		if(busy||versionsStop!=null) return;
		if(previewMode) {
			versionsPage.Status("Preview only. No network request was made.");
			return;
		}
		// Linked to lifetime so closing the window cancels the request, and capped at 25 seconds.
		using(CancellationTokenSource stop=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token)) {
			versionsStop=stop;
			stop.CancelAfter(TimeSpan.FromSeconds(25));
			versionsPage.SetLoading(true);
			// reset starts again at page 1 and replaces the list; otherwise the next page is
			// appended, so after pages 1 and 2 have loaded, Older asks for page 3.
			int page=reset?1:nextVersionsPage;
			try {
				try {
					GameReleaseList releases=await client.ReadGameVersions(page,stop.Token);
					// Once the window's lifetime is cancelled, results and errors are both
					// ignored, and a failure logs only the exception type name.
					if(!lifetime.IsCancellationRequested) {
						versionsPage.SetReleases(releases,reset);
						nextVersionsPage=page+1;
					}
				} catch(Exception error) {
					if(!lifetime.IsCancellationRequested) {
						versionsPage.Failed();
						Program.Log(root,"Game versions: "+error.GetType().Name);
					}
				}
			} finally {
				// Cleared in finally so a failed or cancelled fetch does not block later
				// refreshes.
				versionsStop=null;
			}
		}
	}
	async Task InstallSelectedVersion() {
		if(busy||checking||versionsPage==null||versionsPage.Selected==null) return;
		if(previewMode) {
			versionsPage.Status("Preview only. No installed files were changed.");
			return;
		}
		if(Core.GameRunning()) {
			versionsPage.Status("Close the game before switching versions.");
			Refresh();
			return;
		}
		Release release=versionsPage.Selected;
		// Describes the current install for the prompt: the installed version text, a development
		// build when that text is empty, or no game at all.
		string current=gameInstalled?(installed.Length>0?installed:"an unversioned development build"):"no installed game";
		// The default button is No, and any answer other than Yes leaves the installed files
		// untouched.
		if(MessageBox.Show(Window,"Install "+release.Tag+"?\n\nCurrently: "+current+".\nThis replaces the installed game runtime. Your launcher, saves, settings, ISO and imported game data will be kept.\n\nOlder versions may read saves or settings differently. Back up saves before comparing builds.","Change game version",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes) return;
		ShowHome();
		await DownloadGame(release,true);
	}
	async void RefreshNewsClick(object sender,RoutedEventArgs e) {
		await RefreshNews();
	}
}
#nullable restore
#pragma warning restore CS8618
