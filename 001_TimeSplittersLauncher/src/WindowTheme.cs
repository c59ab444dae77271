/*
 * Applies a dark or light title bar to a WPF window and keeps it in step with later system theme
 * changes. Attach builds an instance that is kept alive only by its event subscriptions. Once the
 * window has a handle, Initialized hooks its message loop and calls Refresh, which asks the theme
 * reader and sets the DWM attribute only when the answer differs from the last value applied.
 * Setting and theme messages call Refresh again, and Closed removes the hook and both event
 * handlers.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;

namespace TimeSplitters.Launcher
{
    // Attribute 20 asks the desktop window manager for a dark title bar.
    // Where the library or the attribute is unavailable the title bar simply
    // stays light and the window remains usable.
    internal sealed class WindowTheme
    {
        private readonly Window window;
        private readonly Func<bool> readDark;
        private HwndSource source;
        /// <summary>
        /// Null until a DWM call succeeds, so the first Refresh always tries; it changes only on a
        /// non-negative result, so a failed call is retried on the next message.
        /// </summary>
        private bool? applied;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Dark only when high contrast is off and the per-user AppsUseLightTheme value equals 0; a
        /// missing key, a missing or different value, or a registry access failure all give light.
        /// </summary>
        internal static bool SystemDark()
        {
            if (SystemParameters.HighContrast) return false;
            try
            {
                using (var personalise = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                    return personalise != null &&
                        Equals(personalise.GetValue("AppsUseLightTheme"), 0);
            }
            catch (System.Security.SecurityException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
            catch (System.IO.IOException) { return false; }
        }

        internal static void Attach(Window window)
        {
            Attach(window, SystemDark);
        }

        internal static void Attach(Window window, Func<bool> readDark)
        {
            // The instance is not stored anywhere; the window's event handlers keep it reachable
            // until Closed unsubscribes them.
            new WindowTheme(window, readDark);
        }

        private WindowTheme(Window window, Func<bool> readDark)
        {
            this.window = window;
            this.readDark = readDark;
            window.SourceInitialized += Initialized;
            window.Closed += Closed;
            // A modal helper window can already have its HWND when this is
            // attached. The source-initialized event has then fired once.
            if (new WindowInteropHelper(window).Handle != IntPtr.Zero)
                Initialized(null, EventArgs.Empty);
        }

        private void Initialized(object sender, EventArgs args)
        {
            // Both the constructor and the event can call this, and the guard keeps the hook from
            // being added twice.
            if (source != null) return;
            source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
            source.AddHook(Message);
            Refresh();
        }

        private void Refresh()
        {
            var dark = readDark();
            // Skips the native call when nothing changed, such as repeated setting messages
            // unrelated to the theme.
            if (applied == dark) return;
            int value = dark ? 1 : 0;
            try
            {
                if (DwmSetWindowAttribute(source.Handle, 20, ref value,
                    Marshal.SizeOf(typeof(int))) >= 0)
                    applied = dark;
            }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        private IntPtr Message(IntPtr hwnd, int message, IntPtr wp,
            IntPtr lp, ref bool handled)
        {
            // WM_THEMECHANGED
            const int themeChanged = 794;

            // Re-read the theme on WM_SETTINGCHANGE and WM_THEMECHANGED without
            // consuming either message, so other window components still see them.
            if (message == 0x001A || message == themeChanged) Refresh();
            return IntPtr.Zero;
        }

        private void Closed(object sender, EventArgs args)
        {
            // The source may already be disposed when the window closes, and removing the hook is
            // then skipped.
            if (source != null && !source.IsDisposed) source.RemoveHook(Message);
            window.SourceInitialized -= Initialized;
            window.Closed -= Closed;
        }
    }
}
