/*
 * Runs verification and repair of the installation through one guarded wrapper, and switches the
 * window to the maintenance view. The verify and repair methods each pass the wrapper a delegate
 * that takes a cancellation token. The wrapper refuses to start while busy or in preview mode.
 * Otherwise it sets busy, links cancellation to the window lifetime and publishes the token source
 * in maintenanceStop so a cancel button can reach it. It turns failures into a recovery panel that
 * can rerun the same delegate. Diagnostics are built lazily and only rebuilt while
 * diagnosticsReady is false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        private Task VerifyFiles(bool launcher)
        {
            return MaintenanceOperation(
                CreateMaintenancePage(!launcher),
                async (CancellationToken token) =>
                {
                    // The checking flag is raised before Refresh so the UI shows a check in
                    // progress. The finally clears it even when Verify throws or is cancelled, and
                    // the exception then still reaches MaintenanceOperation.
                    checking = true;
                    Refresh();
                    VerificationResult result;
                    try
                    {
                        // Progress<double> posts callbacks to the context it was created on, so
                        // repairPage is updated on the UI thread while Verify runs on the thread
                        // pool.
                        Progress<double> progress = new Progress<double>(delegate(double value) { repairPage.Progress(value); });
                        result = await Task.Run<VerificationResult>(delegate() { return InstallationMaintenance.Verify(root, launcher, progress, token); });
                    }
                    finally { checking = false; Refresh(); }
                    // Only game verification (launcher false) with nothing missing or changed
                    // records success. Launcher verification always falls through to the count
                    // message, for example "0 missing, 0 changed; 2 editable file(s) retained.
                    // Launch restores them."
                    if (!launcher && result.Missing.Count == 0 && result.Modified.Count == 0)
                    {
                        Core.RecordVerification(root, true);
                        repairPage.Status(result.Unverifiable > 0
                            ? ("Embedded files verified. " + result.Unverifiable + " editable file(s) are kept on disk and will be paused for backup before any restored file is applied.")
                            : "Every installed file matched the embedded manifest.");
                        RequestDiagnosticsRefresh();
                        return;
                    }
                    repairPage.Status(result.Missing.Count + " missing, " + result.Modified.Count + " changed; " + result.Unverifiable + " editable file(s) retained. " + (launcher ? "Launch restores them." : "Repair applies new restored copies and keeps rollback snapshots."));
                });
        }

        private Task RepairFiles(bool launcher)
        {
            return MaintenanceOperation(
                CreateMaintenancePage(!launcher),
                delegate(CancellationToken token)
                {
                    Progress<double> progress = new Progress<double>(delegate(double value) { repairPage.Progress(value); });
                    MaintenanceResolution resolution = new MaintenanceResolution
                    {
                        ExistingContentDecided = true
                    };
                    return InstallationMaintenance.Apply(root, launcher, progress, token, resolution);
                },
                !launcher);
        }

        /// <summary>
        /// Used by verification, which is never treated as a download.
        /// </summary>
        private Task MaintenanceOperation(
            MaintenancePage page,
            Func<CancellationToken, Task> operation)
        {
            return MaintenanceOperation(page, operation, false);
        }

        private async Task MaintenanceOperation(
            MaintenancePage page,
            Func<CancellationToken, Task> operation,
            bool download)
        {
            // A second request while an operation runs is dropped silently, before the preview
            // check.
            if (busy) { return; }
            if (previewMode)
            {
                page.Status("Preview only. Verification and repairs use the installed launcher.");
                return;
            }
            page.ClearRecovery();
            // The retry delegate captures the same page, operation and download flag, so Retry
            // reruns identical work.
            page.RetryOperation = delegate { return MaintenanceOperation(page, operation, download); };
            busy = true;
            // Linking to lifetime.Token means closing the window also cancels the operation. The
            // finally below clears maintenanceStop before the using block disposes the source.
            using (CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
            {
                maintenanceStop = cancellation;
                Refresh();
                try
                {
                    await operation(cancellation.Token);
                }
                catch (OperationCanceledException ex) { page.ShowRecovery(RecoveryInfo.From(ex, download)); }
                catch (Exception ex) { Fail(ex); page.ShowRecovery(RecoveryInfo.From(ex, download)); }
                finally { maintenanceStop = null; busy = false; if (!handingOff) { Refresh(); } }
            }
        }

        private void OpenFolder(string name)
        {
            // The name is resolved relative to the installation root.
            string folder = Path.Combine(root, name);
            if (!Directory.Exists(folder))
            {
                System.Windows.MessageBox.Show(Window, "Folder not found.", "TimeSplitters", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
        }

        /// <summary>
        /// This is async void, so every exception must be caught here and routed to Fail; no caller
        /// could observe it.
        /// </summary>
        private async void SelectMaintenance(bool diagnostics)
        {
            // Navigation is still allowed when busy only because the game is being monitored.
            if (busy && !gameMonitoring) { return; }
            try
            {
                if (settings != null) { settings.DismissPrompt(); }
                // The maintenance area is built once; its Selected handler loads diagnostics when
                // a tab reports selection.
                if (maintenanceArea == null)
                {
                    maintenanceArea = new MaintenanceArea(CreateMaintenancePage(false), CreateMaintenancePage(true));
                    maintenanceArea.Selected += async delegate(bool selected)
                    {
                        try { if (selected) { await EnsureDiagnostics(); } }
                        catch (Exception ex) { Fail(ex); }
                    };
                    Find<ContentControl>("MaintenanceHost").Content = maintenanceArea.View;
                }
                Find<ContentControl>("SavesHost").Visibility = Visibility.Collapsed;
                Find<Grid>("CommandCenter").Visibility = Visibility.Collapsed;
                Find<ContentControl>("SettingsHost").Visibility = Visibility.Collapsed;
                Find<ContentControl>("NewsHost").Visibility = Visibility.Collapsed;
                Find<ContentControl>("VersionsHost").Visibility = Visibility.Collapsed;
                Find<ContentControl>("MaintenanceHost").Visibility = Visibility.Visible;
                SelectNavigation("RepairNav");
                repairPage.SetBusy(busy || checking, Core.GameRunning());
                diagnosticsPage.SetBusy((busy && !gameMonitoring) || checking, Core.GameRunning());
                maintenanceArea.SetBusy(busy && !gameMonitoring);
                // switching is computed before the index is assigned. If the diagnostics tab is
                // already selected, assigning the same index changes nothing, so diagnostics are
                // ensured directly here.
                bool switching = maintenanceArea.Tabs.SelectedIndex != (diagnostics ? 1 : 0);
                maintenanceArea.Tabs.SelectedIndex = diagnostics ? 1 : 0;
                if (diagnostics && !switching) { await EnsureDiagnostics(); }
            }
            catch (Exception ex) { Fail(ex); }
        }

        private async Task AutomaticDiagnostics()
        {
            // Once a report exists this does nothing, even while monitoring the game.
            if (diagnosticsReady) { return; }
            if (gameMonitoring) { await RefreshDiagnostics(); return; }
            if (previewMode)
            {
                // In preview mode a fixed sample report is shown and marked ready, so it is not
                // replaced on later calls.
                diagnosticsPage.Report.Text = "TimeSplitters launcher diagnostics — interface preview\n\nRunning launcher: 1.6.2\nInstalled game: v0.2.0-alpha.5 (sample)\nWindows: 64-bit\nGraphics: available in the installed launcher\nEmbedded artwork: banner present, logo present\n\nLast verification: not checked this session.\n\nRecent launcher errors: none in this preview.\n\nReport excludes raw logs, personal paths, saves and ISO information. Nothing is uploaded automatically.";
                diagnosticsReady = true;
                return;
            }
            // Outside preview, automatic diagnostics wait while a maintenance operation is
            // running.
            if (diagnosticsReady || busy) { return; }
            await RefreshDiagnostics();
        }

        private async Task EnsureDiagnostics() { if (!diagnosticsReady) { await RefreshDiagnostics(); } }
    }
}
