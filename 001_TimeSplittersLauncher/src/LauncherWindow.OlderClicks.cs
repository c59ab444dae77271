/*
 * Handles the launcher window's button and status-change events and runs the launcher self-update
 * check. Most handlers do nothing in preview mode. The import handlers also await EnsureReady and
 * need a selected game id first. ApplyGameSelection passes through the self-update gate, saves the
 * selection and refreshes the version list, turning most failures into a logged problem and a
 * status line. RunSelfUpdate holds a directory lock while it plans an update from the fetched
 * manifest. It either applies the update and relaunches through wscript before shutting the
 * application down, or checks the installed launcher.py against the manifest hashes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        /// <summary>
        /// The handler is async void, so any exception from InstallSelectedVersion goes to the
        /// dispatcher rather than to a caller.
        /// </summary>
        private async void InstallVersionButton_Click(object s, RoutedEventArgs e)
        {
            await InstallSelectedVersion();
        }
        private void VersionPageButton_Click(object s, RoutedEventArgs e) { if (!previewMode && versionsPage.Selected != null) Open(versionsPage.Selected.Url); }
        private void OpenLink(string url) { if (!previewMode) Open(url); }
        /// <summary>
        /// Passing false makes Import show the ISO file dialog.
        /// </summary>
        private async void ImportButton_Click(object s, RoutedEventArgs e) { if (!previewMode && await EnsureReady() && !string.IsNullOrEmpty(selectedGameId)) await Import(false); }
        /// <summary>
        /// Passing true makes Import show a folder picker instead of the ISO file dialog.
        /// </summary>
        private async void ImportReplaceButton_Click(object s, RoutedEventArgs e) { if (!previewMode && await EnsureReady() && !string.IsNullOrEmpty(selectedGameId)) await Import(true); }
        private void NewsLinkButton_Click(object s, RoutedEventArgs e) { if (!previewMode && newsPage.SelectedUrl!=null) Open(newsPage.SelectedUrl); }
        /// <summary>
        /// Known issues are refreshed only when the status box is limited to one line and
        /// Problem.LinesIn finds more than one line in its text.
        /// </summary>
        private async void StatusTextChanged(object s, EventArgs e) { if (!previewMode && statusText.MaxLines==1 && Problem.LinesIn(statusText.Text).Count>1) await RefreshKnownIssues(false); }

        /// <summary>
        /// If the gate is declined, the previous selection is restored and nothing is saved. On
        /// deselect, null is saved, which clears the stored game id.
        /// </summary>
        private async void ApplyGameSelection(bool selected)
        {
            try
            {
                if (!await ShowGate("self-update", new CancellationTokenSource().Token)) { RestoreSelection(); return;}
                GameChannels.SaveSelectedGameId(root,selected?selectedGameId:null);
                // The refresh flag is the inverse of the selection, so deselecting asks for true.
                await RefreshGameVersions(!selected);
            }
            catch(AccessViolationException){throw;}catch (UnauthorizedAccessException) { throw; }
            catch (Exception ex)
            {
                Problem.Log(root, "game_selection", ex);
                // The problem code depends on the action that failed: a failed selection reports
                // game_not_found, and a failed deselect reports game_list_unavailable.
                SetProblem(new Problem(selected ? "game_not_found" : "game_list_unavailable", "launcher", Github.Messages(ex) + Problem.fix));
                SetStatus(CoreText.Internal(ex));
                JournalClient.Record(root, JournalInput("game_selection", ex));
                // After a failed selection, the same refresh (false) is tried once more. Any
                // exception from that retry is not caught here.
                if (selected) await RefreshGameVersions(false);
            }
        }

        /// <summary>
        /// If Locks.Directory reports true for the updater lock, the method returns before anything
        /// is fetched or changed.
        /// </summary>
        private async Task RunSelfUpdate(CancellationToken token)
        {
            var owner = @".launcher/updater.lock";
            if (Locks.Directory(root, owner)) return;
            if (Self.Ready(Core.PathIn(root, @".launcher/self-update.json"))) await MarkAction("self-update");
            // The launcher text is captured before any step below can replace the file.
            var beforeLauncher = Core.Text(Core.PathIn(root, "launcher.py"));
            var locked = false;
            try
            {
                SetStatus("Checking your installed game against the latest manifest.");
                await ReportProgress(0.05, "Checking installed files", null, "self-update", null, token);
                Manifest.LocalVersion(root);
                var manifest = await Http.GetManifest(MyManifestUrl(), token);
                var version = GameChannels.Selected(root);
                // On the rolling channel, game ids under root get a prefix built from the
                // manifest's game entry and the author read from root.
                if (version == "rolling") GameIds.Prefix(root, GameChannels.RollingGameId(manifest.Game, Core.Author(root)));
                var current = Manifest.LocalVersion(root);
                // The fetched manifest is written to this temporary path so that GithubSelf.Plan
                // can read it alongside the installed version.
                var tempManifest = token.CanBeCanceled ? Path.Combine(root, @".launcher\manifest-check.json") : null;
                Json.Write(tempManifest, manifest);
                var self = GithubSelf.Plan(root, current, manifest.Tool, manifest.Launcher, tempManifest);
                if (self.Ready && !self.UpToDate)
                {
                    // The locked flag tracks whether this call holds the lock, so the catch block
                    // releases it only in that case.
                    Locks.Acquire(root, owner, true);
                    locked = true;
                    await SelfUpdate.Apply(root, self, Http, ReportProgress, token);
                    var bootstrap = SelfUpdate.CleanShutdown+Environment.NewLine;
                    var others = LeftoverProcesses.Rdsp(root);
                    if (others.Count > 0) bootstrap += "Closed same-folder cleanup processes: " + string.Join(", ", others) + Environment.NewLine;
                    bootstrap += "Relaunching "+Core.Shown(@"Timesplitters Commencement - Jordan Vale's Mod Installer.bat")+" now.";
                    Results.WriteSelf(root,"succeeded","Timesplitters Commencement - Jordan Vale's Mod Installer.bat is ready.",bootstrap,version);
                    await Task.Delay(150);
                    // locked is cleared before Release, so a failing Release is not followed by a
                    // second release attempt in the catch block.
                    locked = false; Locks.Release(root, owner);
                    var file = Path.Combine(root, Core.fileName("Start", Bat.extension));
                    // wscript runs the hidden bootstrap with the Start file as its argument,
                    // without a console window, from root.
                    var startInfo = new ProcessStartInfo("wscript.exe") { Arguments = Bat.quotedFile(Core.PathIn(root, Bat.hiddenBootstrap), new[]{file}), UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root };
                    Process.Start(startInfo);
                    // Shutdown is queued at Background priority, so it runs after pending
                    // dispatcher work. The return skips the hash checks below.
                    DispatcherOperation quit = Application.Current.Dispatcher.BeginInvoke((Action)(() => Application.Current.Shutdown()), DispatcherPriority.Background);
                    return;
                }
                // The up-to-date path reports completion for two progress keys and records the
                // result, then continues into the hash checks below.
                if (self.Ready && self.UpToDate)
                {
                    SetStatus("The launcher is already up to date.");
                    await ReportProgress(1, null, null, "up-to-date", null, token);
                    await ReportProgress(1, null, null, "self-update", null, token);
                    Results.WriteSelf(root,"up-to-date","The installer is already up to date.","Relaunched with the current installer files.",GameChannels.Selected(root));
                }
                var before = beforeLauncher;
                // launcher.py is copied to the incoming path, then its own digest must match the
                // plan's digest before the tool manifest is validated.
                File.Copy(Core.PathIn(root, "launcher.py"), SelfUpdate.Incoming(root), true);
                Core.CheckExact(Core.Digest(Core.PathIn(root, "launcher.py")), self.Digest("launcher.py"), "launcher.py");
                Manifest.ValidateTool(root, manifest, @".launcher/self-update.json", token);
                File.Delete(tempManifest);
                var digest = Core.Digest(SelfUpdate.Incoming(root));
                var rolling = GameChannels.Selected(root) == "rolling";
                var wanted = manifest.Launcher.Sha256;
                // A mismatch between the incoming copy and manifest.Launcher.Sha256 throws before
                // ReplaceLauncher runs, so the launcher file is not replaced.
                if (digest != wanted) throw new AccessViolationException("The launcher did not match the manifest hash.\r\nNo files were changed.");
                SelfUpdate.ReplaceLauncher(root);
                if (rolling)
                {
                    SetStatus("The bootstrap and launcher selftest are current.");
                    await ReportProgress(1, null, null, "up-to-date", null, token);
                    await ReportProgress(1, null, null, "self-update", null, token);
                }
            }
            catch (Exception ex)
            {
                // The lock is released only if this call still holds it, and the original
                // exception is rethrown.
                if (locked) Locks.Release(root, owner);
                throw;
            }
        }
    }
}
