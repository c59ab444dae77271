/*
 * Switches the launcher window to the release-notes view by hiding the other content hosts and
 * marking the matching navigation item. The news page is built once and
 * loads release notes and known issues side by side. Each fetch has its own linked cancellation
 * source (newsStop, issuesStop), which also marks a request as in flight and stops a second one
 * from starting. Release notes belong to a context of game version, launcher version and channel,
 * and results for an older context are dropped. Preview mode shows sample data instead of doing
 * any network work.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MessageBox = System.Windows.MessageBox;

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        public async void ShowNews()
        {
            // Ignored while busy, so the visible page cannot change during a running operation.
            if (busy) return;
            if (settings != null) settings.DismissPrompt();
            // The page, its click handlers and the timer are created only on the first visit, so
            // later visits do not add duplicate handlers or timers.
            if (newsPage == null)
            {
                newsPage = new WhatsNewPage(OpenNewsLink);
                Find<ContentControl>("NewsHost").Content = newsPage.View;
                newsPage.Refresh.Click += delegate { RefreshNews(); };
                newsPage.RefreshIssues.Click += async delegate { await RefreshKnownIssues(true); };
                newsPage.OnGitHub.Click += delegate { OpenNewsLink(newsPage.ReleaseUrl); };
                // A tick only asks for a refresh while the list is visible; RefreshKnownIssues
                // also skips a tick that comes before issuesNextCheckUtc, because ticks are not
                // forced.
                if (!previewMode) { issuesTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) }; issuesTimer.Tick += async delegate { if (KnownIssuesVisible()) await RefreshKnownIssues(false); }; issuesTimer.Start(); }
            }
            Find<ContentControl>("SavesHost").Visibility = Visibility.Collapsed;
            Find<Grid>("CommandCenter").Visibility = Visibility.Collapsed;
            Find<ContentControl>("SettingsHost").Visibility = Visibility.Collapsed;
            Find<ContentControl>("MaintenanceHost").Visibility = Visibility.Collapsed;
            Find<ContentControl>("NewsHost").Visibility = Visibility.Visible;
            Find<ContentControl>("VersionsHost").Visibility = Visibility.Collapsed;
            SelectNavigation("NewsNav");
            // The leading empty string makes this string concatenation even when a part is null; a
            // change to any one of the three values gives a different context.
            var context = "" + NewsGameVersion + "/" + "1.8.4" + "/" + SelectedGameChannel;
            // On a new context, any in-flight notes fetch is cancelled and newsReady is cleared,
            // so the call below fetches again instead of showing notes for the old versions.
            if (newsContext != context) { if (newsStop != null) { newsStop.Cancel(); newsStop = null; } newsReady = false; newsContext = context; newsPage.Reset(); }
            newsPage.SetVersions(NewsGameVersion, "1.8.4", SelectedGameChannel);
            // Preview fills the page with sample data and returns before any request is made.
            if (previewMode)
            {
                newsPage.SetVersions("v1.0.0", "1.8.4", false);
                newsPage.SetNews(new ReleaseNews { CheckedUtc = DateTime.UtcNow, Game = new Release { Tag = "v1.1.0", Name = "Game update (interface sample)", Published = "2026-10-17T12:00:00Z", Url = "https://github.com/example-dev/timesplitters-future-perfect-pc/releases", Notes = "## Highlights\n- Updated display settings and resolution selection.\n- Improved update recovery and installation checks.\n\n## Known issues\n- Sample limitation: some effects are still being investigated.\n\n## Installation\nUpdate from Home. Your saves, settings and imported game data are preserved." }, InstalledGame = new Release { Tag = "v1.0.0", Notes = "Initial release notes (interface sample).", Url = "https://github.com/example-dev/timesplitters-future-perfect-pc/releases" }, Launcher = new Release { Tag = "1.8.4", Name = "Launcher update (interface sample)", Url = "https://github.com/example-dev/timesplitters-future-perfect-pc/releases", Notes = "## Improvements\n- Resumable downloads with speed and time remaining.\n- Clearer recovery actions." }, InstalledLauncher = new Release { Tag = "1.8.4", Notes = "Installed launcher notes (interface sample).", Url = "https://github.com/example-dev/timesplitters-future-perfect-pc/releases" } });
                newsPage.SetIssues(new KnownIssues { CheckedUtc = DateTime.UtcNow, Items = new[] { new KnownIssue { Number = 101, Title = "Sample report: an effect needs investigation (preview only)" }, new KnownIssue { Number = 102, Title = "Sample report: a menu layout needs adjustment (preview only)" } } });
                return;
            }
            // Known issues are always requested and throttled inside the method; release notes are
            // fetched only when they are not yet loaded for this context and no fetch is already
            // running.
            await Task.WhenAll(RefreshKnownIssues(false), !newsReady && newsStop == null ? RefreshNews() : Task.FromResult(0));
        }
        /// <summary>
        /// force skips the five-minute wait but never starts a second request while issuesStop is
        /// set.
        /// </summary>
        private async Task RefreshKnownIssues(bool force)
        {
            if (previewMode || newsPage == null || lifetime.IsCancellationRequested || issuesStop != null || (!force && DateTime.UtcNow < issuesNextCheckUtc)) return;
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                issuesStop = cancel;
                // The next allowed check is set before the request, so a failed request also waits
                // five minutes unless forced.
                issuesNextCheckUtc = DateTime.UtcNow.AddMinutes(5);
                newsPage.SetIssuesLoading();
                // Restarting the timer moves its next tick a full interval past this refresh.
                if (issuesTimer != null) { issuesTimer.Stop(); issuesTimer.Start(); }
                try
                {
                    // Resuming on the captured context keeps the newsPage updates on the UI
                    // thread.
                    var data = await client.ReadKnownIssues(cancel.Token).ConfigureAwait(true);
                    if (!lifetime.IsCancellationRequested) newsPage.SetIssues(data);
                }
                catch (Exception exception) { if (!lifetime.IsCancellationRequested) { newsPage.IssuesFailed(); Program.Log(root, "Known issues: " + exception.GetType().Name); } }
                finally { issuesStop = null; }
            }
        }
        private async Task RefreshNews()
        {
            // In preview this only redraws the sample data through ShowNews.
            if (previewMode) { ShowNews(); return; }
            // Only one notes fetch runs at a time; ShowNews clears newsStop when the context
            // changes, which allows a new fetch.
            if (newsStop != null) return;
            using (var cancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                newsStop = cancel;
                // After 25 seconds the token cancels, the read throws, and the catch shows the
                // failure because lifetime is still active.
                cancel.CancelAfter(TimeSpan.FromSeconds(25));
                newsPage.SetLoading(true);
                // Captured so that a reply arriving after a context switch can be recognised and
                // ignored.
                var activeContext = newsContext;
                try
                {
                    var data = await client.ReadNews(SelectedGameChannel, NewsGameVersion, "1.8.4", cancel.Token).ConfigureAwait(true);
                    // Results are applied only if this request is still the current one: its
                    // source is still newsStop and the context has not changed since it started.
                    if (!lifetime.IsCancellationRequested && !cancel.IsCancellationRequested && object.ReferenceEquals(newsStop, cancel) && activeContext == newsContext) { newsPage.SetNews(data); newsReady = true; }
                }
                catch (Exception exception) { if (!lifetime.IsCancellationRequested && object.ReferenceEquals(newsStop, cancel) && activeContext == newsContext) { newsPage.Failed(); Program.Log(root, "Release notes: " + exception.GetType().Name); } }
                finally { if (object.ReferenceEquals(newsStop, cancel)) newsStop = null; }
            }
        }
    }
}
