/*
 * Routes the main button and key presses to play, update, import, retry, pause or open-folder
 * actions, and ignores them while the game runs or another task is busy.
 */
namespace TimeSplitters.Launcher;

using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

public sealed partial class LauncherWindow
{
    private async Task OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) await MainButtonClick(sender, e);
    }
    private async Task MainButtonClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The one main button carries whatever command the current appearance sets, so the action
        // is chosen from that string at click time.
        if (!AppearanceButton.IsEnabled || AppearanceRunning) return;
        string command = AppearanceCommand;
        // Pausing only cancels updateStop and returns at once.
        if (command == "PauseDownloadButton") { if (updateStop != null) updateStop.Cancel(); return; }
        else if (command == "PlayButton") await Play();
        else if (command == "UpdateButton") await RetryDownload();
        else if (command == "ImportButton") await Import(false);
        else if (command == "RetryButton") { if (retryOperation != null) await retryOperation(); }
        else if (command == "OpenDataButton") OpenFolder("Data");
    }
    private async Task InstallRelease(Release target)
    {
        if (target == null || busy || checking || AppearanceRunning) return;
        await DownloadGame(target, true);
    }
    /// <summary>
    /// Laid out in declaration order with Unicode strings for native marshalling, so the fields
    /// must not be reordered or retyped.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct FileOperation { public IntPtr Window; public uint Function; public string From; public string To; public ushort Flags; public bool Aborted; public IntPtr Mappings; public string Title; }
}
