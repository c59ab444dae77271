/*
 * Runs the launcher's game-versions page and its release-news page. The two click handlers hide
 * the other content hosts and show their own page, which is built the first time it is opened and
 * then reused. Its buttons are wired to async refresh methods that fetch releases, release notes
 * and known issues through the client. Each fetch keeps a cancellation source linked to lifetime
 * in a field (versionsStop, newsStop, issuesStop); that field blocks a second fetch of the same
 * kind and is cleared in finally. Preview mode replaces the network calls with fixed sample data,
 * and installing a release asks the user to confirm before handing off to DownloadGame.
 */
using Microsoft.Win32;
using System;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
namespace TimeSplitters.Launcher
{ public sealed partial class LauncherWindow
  {
    /// <summary>
    /// Async void click handler, so any exception is passed to Fail. Throwing out of it would
    /// bypass the handler's caller.
    /// </summary>
    async void Versions(object ignored, RoutedEventArgs args)
    { if(busy)return;
      try
      {
      if(settings!=null)settings.DismissPrompt();
      // The page and its button handlers are created only on the first visit. Rebuilding on each
      // visit would attach the handlers again.
      if(versionsPage==null)
      { versionsPage=new GameVersionsPage(path=>OpenReleasePage(new Uri("https://github.com/"+updaterRepository+"/releases/tag/"+Uri.EscapeDataString(path), UriKind.Absolute)));
        ((ContentControl)Find("VersionsHost")).Content=versionsPage.View;
        // Refresh reloads page 1 and replaces the list. Older requests nextVersionsPage and
        // appends it.
        versionsPage.Refresh.Click+=async (ignored2,args2)=>await RefreshGameVersions(true);
        versionsPage.Older.Click+=async (ignored2,args2)=>await RefreshGameVersions(false);
        versionsPage.Install.Click+=async (ignored2,args2)=>await InstallVersion();
        versionsPage.OnGitHub.Click+=(ignored2,args2)=>OpenReleasePage(new Uri("https://github.com/"+updaterRepository+"/releases", UriKind.Absolute));
      }
      ((ContentControl)Find("SavesHost")).Visibility=Visibility.Collapsed;((System.Windows.Controls.Grid)Find("CommandCenter")).Visibility=Visibility.Collapsed;
      string[] ignoredPages ={"SettingsHost","MaintenanceHost","NewsHost"};
      foreach(string ignored2 in ignoredPages)((ContentControl)Find(ignored2)).Visibility=Visibility.Collapsed;
      ((ContentControl)Find("VersionsHost")).Visibility=Visibility.Visible;
      SelectNavigation("HomeNav");
      // Preview reports a fixed installed tag that matches one of the sample releases below.
      versionsPage.SetInstalled(previewMode ? "v0.2.0-alpha.5" : NewsGameVersion);
      versionsPage.SetBusy(busy || checking, Core.GameRunning());
      if(previewMode)
      { versionsPage.SetReleases(new GameReleaseList { Releases=new[]{
          new Release{Tag="v0.2.0-alpha.6",IsPreview=true,Published="2026-10-17T12:00:00Z",Size=45000000,Notes="Interface sample.\n\nCompare a published game release with the version reported by a player."},
          new Release{Tag="v0.2.0-alpha.5",IsPreview=true,Published="2026-10-16T12:00:00Z",Size=44000000,Notes="Interface sample.\n\nEarlier game release for bug reproduction.\nSaves, settings, imported data and launcher files are preserved."}},HasMore=true },true);
        return;
      }
      // Only loads automatically before any page has succeeded and while no fetch is running. A
      // revisit keeps the list already shown.
      if(nextVersionsPage==1 && versionsStop==null)await RefreshGameVersions(true);
      }
      catch(Exception failure){Fail(failure);}
    }
    /// <summary>
    /// reset=true fetches page 1 and replaces the list, while false fetches nextVersionsPage and
    /// appends. For example, after two successful loads nextVersionsPage is 3, so Older requests
    /// page 3 and then sets it to 4.
    /// </summary>
    async Task RefreshGameVersions(bool reset)
    { if(busy || versionsStop!=null)return;
      if(previewMode){versionsPage.Status("Preview only. No network request was made.");return;}
      using CancellationTokenSource stop=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
      versionsStop=stop;stop.CancelAfter(TimeSpan.FromSeconds(25));versionsPage.SetLoading(true);int page=reset ? 1 : nextVersionsPage;
      try
      {
        GameReleaseList releases=await client.ReadGameVersions(page,stop.Token);
        // After shutdown the page is left untouched, even if the request still completed.
        if(!lifetime.IsCancellationRequested)
        { versionsPage.SetReleases(releases,reset);nextVersionsPage=page+1; }
      }
      catch(Exception failure)
      { if(!lifetime.IsCancellationRequested){versionsPage.Failed();Program.Log(root,"Game versions: "+failure.GetType().Name);} }
      finally{versionsStop=null;}
    }
    /// <summary>
    /// Does nothing while the launcher is busy or checking, or when no release is selected.
    /// </summary>
    async Task InstallVersion()
    { if(busy || checking || versionsPage==null || versionsPage.Selected==null)return;
      if(previewMode){versionsPage.Status("Preview only. No installed files were changed.");return;}
      // Refuses while the game runs and calls Refresh so the window shows the game's current
      // running state.
      if(Core.GameRunning()){versionsPage.Status("Close the game before switching versions.");Refresh();return;}
      // An installed game with an empty version string is described as an unversioned development
      // build.
      Release chosen=versionsPage.Selected;string currently=gameInstalled ? (installed.Length>0 ? installed : "an unversioned development build") : "no installed game";
      // No is the default button, and any answer other than Yes cancels.
      if(MessageBox.Show(Window,"Install "+chosen.Tag+"?\n\nCurrently: "+currently+".\nThis replaces the installed game runtime. Your launcher, saves, settings, ISO and imported game data will be kept.\n\nOlder versions may read saves or settings differently. Back up saves before comparing builds.","Change game version",MessageBoxButton.YesNo,MessageBoxImage.Question,MessageBoxResult.No)!=MessageBoxResult.Yes)return;
      // Switches to the home view first, then starts the download of the chosen release.
      ShowHome();await DownloadGame(chosen,true);
    }
    async void News(object ignored, RoutedEventArgs args)
    { if(busy)return;
      if(settings!=null)settings.DismissPrompt();
      if(newsPage==null)
      { newsPage=new WhatsNewPage(OpenNewsLink);
        ((ContentControl)Find("NewsHost")).Content=newsPage.View;
        newsPage.Refresh.Click+=async (ignored2,args2)=>await RefreshNews();
        newsPage.RefreshIssues.Click+=async (ignored2,args2)=>await RefreshKnownIssues(true);
        newsPage.OnGitHub.Click+=(ignored2,args2)=>OpenNewsLink("releases");
        // Outside preview, the timer checks every five minutes, but only while known issues are
        // visible. RefreshKnownIssues also throttles the request itself.
        if(!previewMode)
        { issuesTimer=new DispatcherTimer{Interval=TimeSpan.FromMinutes(5)};issuesTimer.Tick+=async (ignored2,args2)=>{ if(!KnownIssuesVisible())return; await RefreshKnownIssues(false); };issuesTimer.Start(); }
      }
      ((ContentControl)Find("SavesHost")).Visibility=Visibility.Collapsed;((System.Windows.Controls.Grid)Find("CommandCenter")).Visibility=Visibility.Collapsed;
      ((ContentControl)Find("SettingsHost")).Visibility=Visibility.Collapsed;((ContentControl)Find("MaintenanceHost")).Visibility=Visibility.Collapsed;
      ((ContentControl)Find("NewsHost")).Visibility=Visibility.Visible;((ContentControl)Find("VersionsHost")).Visibility=Visibility.Collapsed;SelectNavigation("NewsNav");
      // The key combines the installed game version, the launcher version and the channel. When it
      // changes, any running news fetch is cancelled and the page cleared so notes for the old
      // setup never appear.
      string context=NewsGameVersion+"/1.6.2/"+SelectedGameChannel;
      if(newsContext!=context){if(newsStop!=null){newsStop.Cancel();newsStop=null;}newsReady=false;newsContext=context;newsPage.Reset();}
      newsPage.SetVersions(NewsGameVersion,"1.6.2",SelectedGameChannel);
      if(previewMode)
      { newsPage.SetVersions("v1.0.0","1.6.2",false);
        newsPage.SetNews(new ReleaseNews {CheckedUtc=DateTime.UtcNow,Game=new Release{Tag="v1.1.0",Name="Game update (interface sample)",Published="2026-10-17T12:00:00Z",Url="https://github.com/example-dev/timesplitters-future-perfect-pc/releases",Notes="## Highlights\n- Updated display settings and resolution selection.\n- Improved update recovery and installation checks.\n\n## Known issues\n- Sample limitation: some effects are still being investigated.\n\n## Installation\nUpdate from Home. Your saves, settings and imported game data are preserved."},InstalledGame=new Release{Tag="v1.0.0",Notes="Initial release notes (interface sample).",Url="https://github.com/example-dev/timesplitters-future-perfect-pc/releases"},Launcher=new Release{Tag="1.6.2",Name="Launcher update (interface sample)",Url="https://github.com/example-dev/timesplitters-future-perfect-pc/releases",Notes="## Improvements\n- Resumable downloads with speed and time remaining.\n- Clearer recovery actions."},InstalledLauncher=new Release{Tag="1.6.2",Notes="Installed launcher notes (interface sample).",Url="https://github.com/example-dev/timesplitters-future-perfect-pc/releases"}});
        newsPage.SetIssues(new KnownIssues {CheckedUtc=DateTime.UtcNow,Items=new[]{new KnownIssue{Number=101,Title="Sample report: an effect needs investigation (preview only)"},new KnownIssue{Number=102,Title="Sample report: a menu layout needs adjustment (preview only)"}}});
        return;
      }
      // Issues and notes load at the same time. Notes are fetched only if not yet loaded and not
      // already in flight, and the non-forced issues call is skipped within its five-minute
      // window.
      await Task.WhenAll(RefreshKnownIssues(false),(!newsReady && newsStop==null)?RefreshNews():Task.CompletedTask);
    }
    async Task RefreshNews()
    { if(previewMode)
      { ShowNews();return; }
      // Allows only one notes fetch at a time. News cancels the source and clears the field when
      // the context changes, which allows a new fetch.
      if(newsStop!=null)return;
      using CancellationTokenSource stop=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
      // The context is captured before awaiting. finally clears newsStop only if it still holds
      // this source, so it never wipes out a newer fetch.
      newsStop=stop;stop.CancelAfter(TimeSpan.FromSeconds(25));newsPage.SetLoading(true);string context=newsContext;
      try
      {
        ReleaseNews loaded=await client.ReadNews(SelectedGameChannel,NewsGameVersion,"1.6.2",stop.Token);
        // The result is applied only if this fetch is still the current one and the context has
        // not changed. After a switch, ReferenceEquals or the context check fails and the stale
        // notes are discarded.
        if(!lifetime.IsCancellationRequested && !stop.IsCancellationRequested && ReferenceEquals(newsStop,stop) && context==newsContext){newsPage.SetNews(loaded);newsReady=true;}
      } catch(Exception failure)
      { if(!lifetime.IsCancellationRequested && ReferenceEquals(newsStop,stop) && context==newsContext){newsPage.Failed();Program.Log(root,"Release notes: "+failure.GetType().Name);} }
      finally{if(ReferenceEquals(newsStop,stop))newsStop=null;}
    }
    /// <summary>
    /// force bypasses the five-minute throttle. The manual button passes true, while page visits
    /// and timer ticks pass false.
    /// </summary>
    async Task RefreshKnownIssues(bool force)
    { if(previewMode || newsPage==null || lifetime.IsCancellationRequested || issuesStop!=null)return;
      if(!force && DateTime.UtcNow<issuesNextCheckUtc)return;
      using CancellationTokenSource stop=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
      // The next check time is set before the request, so a failed fetch also waits five minutes
      // unless forced.
      issuesStop=stop;issuesNextCheckUtc=DateTime.UtcNow.AddMinutes(5);newsPage.SetIssuesLoading();
      // Restarting the timer pushes its next tick a full interval past this fetch, so a manual
      // refresh is not followed soon after by a timer one.
      if(issuesTimer!=null){issuesTimer.Stop();issuesTimer.Start();}
      try
      {
        // No timeout is set here, unlike the other fetches. Only lifetime cancels this request.
        KnownIssues current=await client.ReadKnownIssues(stop.Token);
        if(!lifetime.IsCancellationRequested)newsPage.SetIssues(current);
      } catch(Exception failure)
      { if(!lifetime.IsCancellationRequested){newsPage.IssuesFailed();Program.Log(root,"Known issues: "+failure.GetType().Name);} }
      finally{issuesStop=null;}
    }
  }
}
