/*
 * Static helpers that the code-built WPF views use. They post work to the UI thread, make fonts
 * and brushes, and merge themes. They also wire control events to plain actions, capture a key or
 * mouse input for binding, and pass wheel scrolling to an outer viewer. The helpers keep no state,
 * so any handler they attach lives as long as the element passed in.
 */
namespace TimeSplitters.Launcher;

using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

public static class Ui
{
    /// <summary>
    /// Queues the action without waiting, and prefers the application's dispatcher over the calling
    /// thread's. If neither dispatcher exists, or shutdown has begun, the action is dropped.
    /// </summary>
    public static void Post(Action action)
    {
        var dispatcher = Dispatcher.FromThread(System.Threading.Thread.CurrentThread);
        var app = Application.Current; if (app != null) dispatcher = app.Dispatcher;
        if (dispatcher != null && !dispatcher.HasShutdownStarted) dispatcher.BeginInvoke(action);
    }
    public static FontFamily Serif { get { return new FontFamily("Georgia"); } }
    public static FontFamily Monospace { get { return new FontFamily("Consolas"); } }
    /// <summary>
    /// Accepts any string the WPF brush converter parses, such as "#85D4FF"; a string it cannot
    /// parse throws.
    /// </summary>
    public static Brush Brush(string value) { return (Brush)new BrushConverter().ConvertFromString(value); }
    public static void Freeze(SolidColorBrush brush) { brush.Freeze(); }
    public static ResourceDictionary LoadTheme(string name) { using (Stream stream = typeof(Ui).Assembly.GetManifestResourceStream(name)) return (ResourceDictionary)XamlReader.Load(stream); }
    public static void Theme(FrameworkElement view) { view.Resources.MergedDictionaries.Add(PageTheme.Resources()); }
    public static void Tabs(FrameworkElement view) { view.Resources.MergedDictionaries.Add(PageTheme.Tabs()); }
    public static void Resources(FrameworkElement view, ResourceDictionary resources) { view.Resources.MergedDictionaries.Add(resources); }
    public static void Show(FrameworkElement view, bool visible) { view.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
    public static void Tip(FrameworkElement view, object text) { view.ToolTip = text; }
    public static void TextChanged(TextBox view, Action action) { view.TextChanged += (_, __) => action(); }
    public static void ValueChanged(Slider view, Action action) { view.ValueChanged += (_, __) => action(); }
    /// <summary>
    /// True only when the event began on this element itself, not when it bubbled up from a child.
    /// </summary>
    public static bool From(RoutedEventArgs e, FrameworkElement view) { return e.OriginalSource == view; }
    public static void ScrollHome(ScrollViewer view) { view.ScrollToHome(); }
    public static void ScrollBars(TextBox view) { view.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; view.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; }
    public static void CheckedChanged(CheckBox view, Action action) { view.Checked += (_, __) => action(); view.Unchecked += (_, __) => action(); }
    /// <summary>
    /// Preview mode returns no path; otherwise the file sits under the user's roaming AppData
    /// folder.
    /// </summary>
    public static string InheritedSettings(bool preview)
    {
        if (preview) return null;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "xboxrecomp", "titles", "45410066.conf");
    }
    /// <summary>
    /// Focuses at once and again on Loaded, because focusing an element that is not yet loaded has
    /// no effect.
    /// </summary>
    public static void FocusWhenReady(FrameworkElement view) { view.Loaded += (_, __) => view.Focus(); view.Focus(); }
    /// <summary>
    /// Escape cancels. Alt combinations arrive as Key.System, so the real key is read from
    /// SystemKey. A key whose CaptureKey code is not positive is left unhandled, while every mouse
    /// button and wheel turn is consumed. Buttons not listed map to 6, and wheel up or down gives
    /// 134 or 135.
    /// </summary>
    public static void Capture(FrameworkElement area, Action<int> accept, Action cancel)
    {
        area.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { e.Handled = true; cancel(); } else { int code = GameSettings.CaptureKey(KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key)); if (code > 0) { e.Handled = true; accept(code); } } };
        area.PreviewMouseDown += (_, e) => { e.Handled = true; accept(e.ChangedButton == MouseButton.Left ? 1 : e.ChangedButton == MouseButton.Right ? 2 : e.ChangedButton == MouseButton.Middle ? 4 : e.ChangedButton == MouseButton.XButton1 ? 5 : 6); };
        area.PreviewMouseWheel += (_, e) => { e.Handled = true; accept(e.Delta > 0 ? GameSettings.WheelUpKey : GameSettings.WheelDownKey); };
    }
    public static void Link(TextBlock view, string label, string url, Action<string> open)
    {
        var link = new Hyperlink(new Run(label)) { NavigateUri = new Uri(url), ToolTip = url, Foreground = Brush("#85D4FF") };
        link.RequestNavigate += (_, e) => { e.Handled = true; if (open != null) open(url); };
        view.Inlines.Add(link);
    }
    public static void ForwardWheel(ReleaseNotesMarkdown notes, ScrollViewer parent)
    {
        // Scrolls the outer viewer instead of the notes view by Delta/120 notches of 20 pixels per
        // line, or by a whole viewport when the system line setting is negative. For example,
        // Delta 120 with 3 lines lowers the offset by 60.
        notes.PreviewMouseWheel += (_, e) => { double step = SystemParameters.WheelScrollLines < 0 ? parent.ViewportHeight : SystemParameters.WheelScrollLines * 20; parent.ScrollToVerticalOffset(parent.VerticalOffset - e.Delta / 120.0 * step); e.Handled = true; };
    }
}
