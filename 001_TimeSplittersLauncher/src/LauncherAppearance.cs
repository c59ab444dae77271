/*
 * Dresses the running launcher window once it is built: the installed-version label becomes the
 * channel and version menu, the home artwork gets its decorative motion, the layout scales down to
 * small windows and the window's placement is remembered, the home, saves and tools pages get
 * their minimal look and empty-state notes, and the tools area, whose tab strip that look hides,
 * gets a row of buttons that opens Repair, Diagnostics and Console. The window calls RefreshState
 * when its state changes and SynchronizeNavigation when it shows another page. Screen renders
 * build no appearance, so they show the plain layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
    public sealed class LauncherAppearance {
        readonly LauncherWindow launcher;
        readonly GameChannelMenu channels;
        readonly LauncherMotion motion;
        string shownPage;
        readonly Dictionary<string, Button> tools = new Dictionary<string, Button>();

        public LauncherAppearance(LauncherWindow window) {
            launcher = window;
            Window view = window.Window;
            Grid body = (Grid)view.Content;
            Grid home = (Grid)view.FindName("CommandCenter");
            channels = new GameChannelMenu(view, body, (TextBlock)view.FindName("InstalledLabel"), window.AppearancePicker,
                delegate { window.AppearanceNavigate("Versions"); }, Switch, window.AppearanceInstalled);
            motion = new LauncherMotion(view, home, (Grid)view.FindName("HeroFallback"), (Image)view.FindName("HeroBackdrop"),
                (Image)view.FindName("HeroPhoto"), (Image)view.FindName("HeroTitle"), channels);
            // The home page is polished before the body moves into the scaling box; the polish hides
            // the channel picker, whose choices the menu now offers.
            MinimalTools.Polish(home, "Installation");
            LauncherAppearanceDetails.FitWindow(view, body);
            LauncherAppearanceDetails.Remember(view, Core.PathIn(window.AppearanceRoot, ".launcher/window.json"));
            // The first page needs no fade in: the motion fades the artwork in when the window loads.
            shownPage = window.AppearancePage;
            window.Appearance = this;
            RefreshState();
        }

        async void Switch(Release target) {
            try { await launcher.AppearanceSwitch(target); }
            catch (Exception error) { launcher.SetStatus(error.Message); Program.Log(launcher.AppearanceRoot, error.ToString()); }
        }

        /// <summary>
        /// The menu is locked while an operation or the game runs, and the motion rests while the
        /// game runs.
        /// </summary>
        public void RefreshState() {
            bool running = launcher.AppearanceRunning;
            channels.Update(launcher.AppearanceCatalog, launcher.AppearanceInstalled, launcher.AppearanceBusy || launcher.AppearanceChecking || running, launcher.AppearanceOffline);
            motion.Paused = running;
            RefreshTools(launcher.AppearanceMaintenance);
        }

        /// <summary>
        /// Builds the tools row once the area exists; each button is enabled as the window allows
        /// and the page shown is marked. A change of tab marks the new page at once, since the
        /// window selects the tab after it has synchronized the navigation.
        /// </summary>
        void RefreshTools(MaintenanceArea area) {
            if (area == null) return;
            if (tools.Count == 0) {
                var row = new WrapPanel { Margin = new Thickness(30, 20, 30, 0) };
                foreach (string name in new[] { "Repair", "Diagnostics", "Console" }) {
                    var button = new Button { Content = name, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(14, 6, 14, 6) };
                    button.Click += delegate { launcher.AppearanceNavigate(name); };
                    tools.Add(name, button); row.Children.Add(button);
                }
                area.View.Children.Add(row);
                area.Tabs.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) { if (e.Source == area.Tabs) RefreshTools(area); };
            }
            string shown = launcher.AppearancePage;
            foreach (var tool in tools) {
                tool.Value.IsEnabled = launcher.AppearanceCanNavigate(tool.Key);
                if (tool.Key == shown) PageTheme.Primary(tool.Value); else PageTheme.Secondary(tool.Value);
            }
        }

        /// <summary>
        /// Pages built since the last call get their minimal look (each only once), the empty-state
        /// notes follow the current files, and a page that has just come into view fades in.
        /// </summary>
        public void SynchronizeNavigation() {
            Window view = launcher.Window;
            string root = launcher.AppearanceRoot;
            MaintenanceArea area = launcher.AppearanceMaintenance;
            if (area != null) {
                MinimalTools.Apply(area);
                LauncherAppearanceDetails.EmptyStates(area.View, "Diagnostics", root);
                LauncherAppearanceDetails.EmptyStates(area.View, "Console", root);
                RefreshTools(area);
            }
            string page = launcher.AppearancePage;
            if (page == "Saves") {
                var saves = (FrameworkElement)((ContentControl)view.FindName("SavesHost")).Content;
                MinimalTools.Polish(saves, "Saves");
                LauncherAppearanceDetails.EmptyStates(saves, "Saves", root);
            }
            if (page == shownPage) return;
            shownPage = page;
            string host = page == "Game settings" ? "SettingsHost" : page == "Saves" ? "SavesHost" : page == "What's new" ? "NewsHost" : page == "Versions" ? "VersionsHost" : page == "Home" ? "CommandCenter" : "MaintenanceHost";
            LauncherAppearanceDetails.Fade((UIElement)view.FindName(host), !motion.Paused);
        }
    }
}
