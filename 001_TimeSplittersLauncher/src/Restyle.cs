using System.Windows;

namespace TimeSplitters.Launcher {
    /// <summary>
    /// Restyles a tools view that MinimalTools.Apply takes out of its tab: the shared page theme is
    /// merged into the view itself, so its styles no longer come from the tab it sat in.
    /// </summary>
    public static class Restyle {
        public static void Apply(FrameworkElement view) { Ui.Theme(view); }
    }
}
