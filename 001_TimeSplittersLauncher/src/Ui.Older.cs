/*
 * Small WPF helpers for the launcher's views: brush and theme loading, visibility and tooltips,
 * event wiring that reduces handlers to plain Actions, input capture for key binding, hyperlinks,
 * and wheel forwarding. The wiring methods attach delegates and never detach them, so each call
 * adds another handler.
 */
using System;
using System.IO;
using System.Windows; using System.Windows.Controls; using System.Windows.Documents; using System.Windows.Input; using System.Windows.Markup; using System.Windows.Media; using System.Windows.Navigation;
namespace TimeSplitters.Launcher {
    public static class Ui {
        /// <summary>
        /// Builds a new FontFamily on every read.
        /// </summary>
        public static FontFamily Monospace { get { return new FontFamily("Consolas"); } }
        /// <summary>
        /// Accepts any string BrushConverter parses, such as '#A7D9FA' or a named color; an
        /// unparseable value throws.
        /// </summary>
        public static Brush Brush(string value) { return (Brush)new BrushConverter().ConvertFromString(value); }
        public static void Freeze(System.Windows.Media.SolidColorBrush brush) { brush.Freeze(); }
        public static ResourceDictionary LoadTheme(string name) {
            // name is a manifest resource name in this assembly, and its stream is parsed as loose
            // XAML that must have a ResourceDictionary root.
            using (Stream s = typeof(Ui).Assembly.GetManifestResourceStream(name)) { return (ResourceDictionary)XamlReader.Load(s); }
        }
        /// <summary>
        /// Each call merges another dictionary, so calling it twice on one view adds the theme
        /// twice.
        /// </summary>
        public static void Theme(FrameworkElement view) { view.Resources.MergedDictionaries.Add(PageTheme.Resources()); }
        public static void Tabs(FrameworkElement view) { view.Resources.MergedDictionaries.Add(PageTheme.Tabs()); }
        public static void Resources(FrameworkElement view, ResourceDictionary resources) { view.Resources.MergedDictionaries.Add(resources); }
        public static void Show(FrameworkElement view, bool visible) { view.Visibility = visible ? Visibility.Visible : Visibility.Collapsed; }
        public static void Tip(FrameworkElement view, object text) { view.ToolTip = text; }
        public static void TextChanged(TextBox view, Action action) { view.TextChanged += delegate { action(); }; }
        public static void ValueChanged(Slider view, Action action) { view.ValueChanged += delegate { action(); }; }
        /// <summary>
        /// True only when the event started on view itself, not on a child whose event bubbled up.
        /// </summary>
        public static bool From(RoutedEventArgs e, FrameworkElement view) { return e.OriginalSource == view; }
        public static void ScrollHome(ScrollViewer view) { view.ScrollToHome(); }
        public static void ScrollBars(TextBox view) { view.VerticalScrollBarVisibility = ScrollBarVisibility.Auto; view.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled; }
        public static void CheckedChanged(CheckBox view, Action action) { view.Checked += delegate { action(); }; view.Unchecked += delegate { action(); }; }
        /// <summary>
        /// Preview mode has no inherited settings file and gets null; otherwise the path points to
        /// a .conf file under the user's roaming application data.
        /// </summary>
        public static string InheritedSettings(bool preview) {
            return preview ? null : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "xboxrecomp", "titles", "45410066.conf");
        }
        /// <summary>
        /// Focuses now and again once Loaded fires, which covers views not yet in the visual tree.
        /// </summary>
        public static void FocusWhenReady(FrameworkElement view) { view.Loaded += delegate { view.Focus(); }; view.Focus(); }
        /// <summary>
        /// Turns the next input on area into one integer passed to accept: keys go through
        /// GameSettings.CaptureKey; mouse buttons become 1 (left), 2 (right), 4 (middle), 5 (first
        /// extra) or 6 (any other); the wheel gives 134 up and 135 down. Escape calls cancel
        /// instead.
        /// </summary>
        public static void Capture(FrameworkElement area, Action<int> accept, Action cancel) {
            area.PreviewKeyDown += delegate(object s, KeyEventArgs e) {
                if (e.Key == Key.Escape) { e.Handled = true; cancel(); return; }
                // Alt combinations arrive as Key.System with the real key in SystemKey. A
                // CaptureKey result of zero or less leaves the event unhandled, so it keeps
                // routing.
                int output = GameSettings.CaptureKey(KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key));
                if (output > 0) { e.Handled = true; accept(output); }
            };
            area.PreviewMouseDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; accept(e.ChangedButton == MouseButton.Left ? 1 : e.ChangedButton == MouseButton.Right ? 2 : e.ChangedButton == MouseButton.Middle ? 4 : e.ChangedButton == MouseButton.XButton1 ? 5 : 6); };
            area.PreviewMouseWheel += delegate(object s, MouseWheelEventArgs e) { e.Handled = true; accept(e.Delta > 0 ? 134 : 135); };
        }
        public static void Link(TextBlock view, string label, string url, Action<string> open) {
            // new Uri throws on a relative or malformed url.
            Hyperlink result = new Hyperlink(new Run(label)) { NavigateUri = new Uri(url), ToolTip = url, Foreground = Brush("#A7D9FA") };
            // Marking the event handled stops WPF's own navigation, so the url opens only through
            // open, and a null open leaves the link inert.
            result.RequestNavigate += delegate(object s, RequestNavigateEventArgs e) { e.Handled = true; if (open != null) open(url); };
            view.Inlines.Add(result);
        }
        public static void ForwardWheel(ReleaseNotesMarkdown notes, ScrollViewer parent) {
            notes.PreviewMouseWheel += delegate(object s, MouseWheelEventArgs e) {
                // A negative WheelScrollLines means page scrolling, so one notch moves a full
                // viewport; otherwise each line counts 20 units. With 3 lines and a Delta of 120,
                // the offset drops by 60, which scrolls up.
                double step = SystemParameters.WheelScrollLines < 0 ? parent.ViewportHeight : SystemParameters.WheelScrollLines * 20;
                parent.ScrollToVerticalOffset(parent.VerticalOffset - e.Delta / 120.0 * step);
                e.Handled = true;
            };
        }
    }
}
