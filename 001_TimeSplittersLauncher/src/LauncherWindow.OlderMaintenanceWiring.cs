/*
 * Connects the maintenance page's buttons, and buttons looked up by name in the window, to
 * verification, repair, retry, cancellation, folder, crash-report and clipboard actions. In
 * preview mode the folder and crash-report handlers only print what they would do. Crash-report
 * and clipboard handlers catch every exception and show the exception type in the page status
 * instead of failing. Cancel reaches a running operation only through maintenanceStop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace TimeSplitters.Launcher
{
    public sealed partial class LauncherWindow
    {
        private void Wire(MaintenancePage page)
        {
            Find<Button>("RefreshDiagnosticsBtn").Click += async delegate { await RefreshDiagnostics(); };
            Find<Button>("RepairBtn").Click += async delegate { await VerifyFiles(false); };
            Find<Button>("LauncherRepairBtn").Click += async delegate { await VerifyFiles(true); };
            Find<Button>("ApplyRepairBtn").Click += async delegate { await RepairFiles(false); };
            Find<Button>("LauncherApplyRepairBtn").Click += async delegate { await RepairFiles(true); };
            page.RetryButton.Click += async delegate
            {
                // Retry is ignored while busy, and before any operation has stored a retry
                // delegate.
                if (!busy && page.RetryOperation != null) { await page.RetryOperation.Invoke(); }
            };
            Find<Button>("ErrorsBtn").Click += delegate
            {
                if (previewMode)
                {
                    page.Status("Preview: opens the local launcher log folder.");
                    return;
                }
                OpenFolder(".launcher");
            };
            page.CancelButton.Click += delegate
            {
                // This only signals the token; the current file finishes first. The status text
                // appears even when nothing is running and maintenanceStop is null.
                if (maintenanceStop != null) { maintenanceStop.Cancel(); }
                page.Status("Cancellation requested; finishing the current file…");
            };
            page.OpenButton.Click += delegate
            {
                if (previewMode)
                {
                    page.Status("Preview: opens the latest local crash report.");
                    return;
                }
                try
                {
                    // A null result means no completed report exists, which is reported instead of
                    // opening anything.
                    string crash = CrashReports.Latest(root);
                    if (crash == null)
                    {
                        page.Status("No completed crash report found.");
                        return;
                    }
                    Open(CrashReports.Folder(root, crash));
                }
                catch (Exception ex) { page.Status("Could not open the crash report (" + ex.GetType().Name + "). Files retained."); }
            };
            page.ExportButton.Click += delegate
            {
                if (previewMode)
                {
                    page.Status("Preview: saves a local crash report ZIP. Nothing is uploaded.");
                    return;
                }
                try
                {
                    string crash = CrashReports.Latest(root);
                    if (crash == null)
                    {
                        page.Status("No completed crash report found.");
                        return;
                    }
                    // The suggested name is the report name plus ".zip".
                    SaveFileDialog save = new SaveFileDialog { Filter = "ZIP archive (*.zip)|*.zip", FileName = crash + ".zip", Title = "Save crash report - may contain personal information" };
                    // ShowDialog returns bool?, so comparing with true treats both a cancelled
                    // dialog and null as no export.
                    if (save.ShowDialog(Window) == true)
                    {
                        CrashReports.Export(root, crash, save.FileName);
                        // After exporting, the folder containing the ZIP is opened so the user can
                        // review it.
                        Process.Start(new ProcessStartInfo(Path.GetDirectoryName(save.FileName)) { UseShellExecute = true });
                        page.Status("Crash report exported locally. Review the dump and log before sharing. Nothing was uploaded.");
                    }
                }
                catch (Exception ex) { page.Status("Could not export the crash report (" + ex.GetType().Name + "). Choose a new filename and try again."); }
            };
            page.CopyButton.Click += delegate
            {
                // Clipboard access can fail when another process holds it, so the text stays on
                // the page for manual copying.
                try { System.Windows.Clipboard.SetText(page.Report.Text); page.Status("Diagnostic report copied. Nothing was uploaded."); }
                catch (Exception ex) { page.Status("Clipboard unavailable (" + ex.GetType().Name + "). Select and copy the report text instead."); }
            };
            Find<Button>("OpenGameFolderBtn").Click += delegate { if (previewMode) { page.Status("Preview: opens the game installation folder."); } else { Open(root); } };
        }

        /// <summary>
        /// Like OpenFolder, but takes a full path rather than a name under root.
        /// </summary>
        private void Open(string path)
        {
            if (!Directory.Exists(path))
            {
                System.Windows.MessageBox.Show(Window, "Folder not found.", "TimeSplitters", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
