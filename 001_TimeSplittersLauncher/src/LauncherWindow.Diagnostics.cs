/*
 * Runs the launcher's maintenance area: file verification, repairs, and a local diagnostics
 * report. Every verify, repair or collect action goes through MaintenanceOperation, which sets the
 * shared busy flag, exposes a cancellation source in maintenanceStop and offers a retry of the
 * same delegate after failure or cancellation. A finished report is kept until diagnosticsReady is
 * cleared, so reopening the tab reuses it. While gameMonitoring is set, diagnostics skip the busy
 * gate and show a hang report instead of a full collection.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Forms = System.Windows.Forms;

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        private async Task VerifyFiles(bool launcher)
        {
            await MaintenanceOperation(repairPage, async token =>
            {
                repairPage.Status("Verifying " + (launcher ? "launcher" : "game") + " files…");
                // Progress is created on the UI thread, so reports from the Task.Run worker are
                // posted back there before they touch repairPage.
                var progress = new Progress<double>(value => repairPage.Progress(value));
                var result = await Task.Run(() => InstallationMaintenance.Verify(root, launcher, progress, token), token);
                // Each target keeps its own last result, so verifying the launcher leaves the game
                // result in place for the page and later reports.
                if (launcher) launcherVerification = result; else gameVerification = result;
                repairPage.SetVerification(gameVerification, launcherVerification);
                repairPage.Status(result.Summary + ". Repairs use the exact published version; personal files are excluded.");
            });
        }

        private async void RepairLauncher()
        {
            await Repair(true);
        }

        private async Task EnsureDiagnostics()
        {
            // A report already on screen is reused, so changing tabs does not collect again.
            if (diagnosticsReady) return;
            // Monitoring shows the hang report directly, because MaintenanceOperation would return
            // early while busy is set.
            if (gameMonitoring)
            {
                await ShowDiagnosticsHealth();
                return;
            }
            // Preview mode shows fixed sample text and inspects nothing.
            if (previewMode)
            {
                diagnosticsPage.Report.Text =
                    "TimeSplitters launcher diagnostics — interface preview\n\n" +
                    "Running launcher: 1.8.4\nInstalled game: v0.2.0-alpha.5 (sample)\n" +
                    "Windows: 64-bit\nGraphics: available in the installed launcher\n" +
                    "Embedded artwork: banner present, logo present\n\n" +
                    "Last verification: not checked this session.\n\n" +
                    "Recent launcher errors: none in this preview.\n\n" +
                    "Report excludes raw logs, personal paths, saves and ISO information. Nothing is uploaded automatically.";
                diagnosticsReady = true;
                return;
            }
            // While another operation holds busy, collection is skipped and the report stays not
            // ready, so a later selection tries again.
            if (!diagnosticsReady && !busy)
                await RefreshDiagnostics();
        }

        private async void DiagnosticsSelected(bool selected)
        {
            // Exceptions are caught here because this async void handler has no caller that could
            // observe them.
            try { if (selected) await EnsureDiagnostics(); }
            catch (Exception exception) { Fail(exception); }
        }

        private async Task RefreshDiagnostics(CancellationToken token = default)
        {
            diagnosticsPage.Status("Collecting system details…");
            // Graphics details are fetched first under their own timeout. The report then uses
            // whichever verification results are stored at that moment.
            var graphics = await InstallationMaintenance.GraphicsWithTimeout(token);
            var report = await Task.Run(() => InstallationMaintenance.Report(
                root, gameVerification, launcherVerification, graphics), token);
            // A cancelled refresh stops here, so it neither overwrites the page nor marks the
            // report ready.
            token.ThrowIfCancellationRequested();
            diagnosticsPage.Report.Text = report;
            diagnosticsReady = true;
            diagnosticsPage.Status("Report excludes raw logs, personal paths, saves and ISO information. Nothing is uploaded automatically.");
        }

        public async void ShowMaintenance(bool diagnostics)
        {
            // Maintenance can still open while busy if the busy state comes from game monitoring.
            if (busy && !gameMonitoring) return;
            try
            {
                if (settings != null) settings.DismissPrompt();
                if (maintenanceArea == null)
                {
                    // The area and its pages are built on first open and reused afterwards.
                    consolePage = new ConsolePage(root, previewMode, true);
                    maintenanceArea = new MaintenanceArea(CreateMaintenancePage(false), CreateMaintenancePage(true), consolePage);
                    maintenanceArea.Selected += DiagnosticsSelected;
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
                // During monitoring the diagnostics page stays usable while the repair page
                // remains busy.
                diagnosticsPage.SetBusy(busy && !gameMonitoring || checking, Core.GameRunning());
                maintenanceArea.SetBusy(busy && !gameMonitoring);
                // Holds true when the tab actually changes. For example, with index 1 already
                // selected and diagnostics true it is false, so EnsureDiagnostics is called below.
                // A real change of tab is left to the area's selection handling.
                bool tabChanges = maintenanceArea.Tabs.SelectedIndex != (diagnostics ? 1 : 0);
                maintenanceArea.Tabs.SelectedIndex = diagnostics ? 1 : 0;
                if (diagnostics && !tabChanges) await EnsureDiagnostics();
            }
            catch (Exception exception) { Fail(exception); }
        }

        private async Task MaintenanceOperation(
            MaintenancePage page,
            Func<CancellationToken, Task> operation,
            bool download = false)
        {
            // Only one operation runs at a time. A second request returns without any message.
            if (busy) return;
            if (previewMode)
            {
                page.Status("Preview only. Verification and repairs use the installed launcher.");
                return;
            }
            page.ClearRecovery();
            // A retry re-enters with the same delegate and download flag, so it gets a fresh token
            // and busy cycle.
            page.RetryOperation = () => MaintenanceOperation(page, operation, download);
            busy = true;
            // Closing the window cancels through the linked lifetime token, and maintenanceStop
            // lets other code cancel this operation. The source is disposed after the finally
            // block has cleared that reference.
            using var operationSource = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            maintenanceStop = operationSource;
            Refresh();
            // Cancellation only offers recovery, while other errors also go to Fail.
            try { await operation(operationSource.Token); }
            catch (OperationCanceledException cancelled) { page.ShowRecovery(RecoveryInfo.From(cancelled, download)); }
            catch (Exception exception) { Fail(exception); page.ShowRecovery(RecoveryInfo.From(exception, download)); }
            finally
            {
                maintenanceStop = null;
                busy = false;
                // No refresh is done while handingOff is set.
                if (!handingOff) Refresh();
            }
        }

        private async Task ShowDiagnosticsHealth()
        {
            // The hang report is built on the calling thread from crash data, without busy or
            // cancellation.
            if (gameMonitoring)
            {
                diagnosticsPage.Report.Text = "Game hang diagnostics\n\n" + CrashReports.CaptureHealth(root) + "\n\n" +
                                               CrashReports.Summary(root) + "\n\nThe game is still running. You can wait for recovery or close it yourself. Nothing was uploaded.";
                diagnosticsPage.Status("Hang report available locally. Open or export it while the game remains running.");
                diagnosticsReady = true;
                return;
            }
            // Otherwise a full collection runs as a maintenance operation, so it can be cancelled
            // and retried.
            await MaintenanceOperation(diagnosticsPage, CollectDiagnostics);
        }
    }
}
