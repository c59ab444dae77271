/*
 * Rearranges WPF maintenance views in place by walking their logical trees, restyling cards and
 * regrouping button rows into single-row uniform grids. Apply runs once per area view: it takes
 * each tab's content out of the TabControl, restyles and polishes it, and stacks the views in one
 * grid whose visibility follows the hidden TabControl's selection. Polish applies changes keyed by
 * the page string, then AlignButtonRows, then throws if any control present before is gone. Two
 * weak tables record processed elements so repeat calls do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using TimeSplitters.Launcher;

public static class MinimalTools {
  /// <summary>
  /// Keys are area views already converted by Apply; the weak table lets a view be collected
  /// without an explicit removal.
  /// </summary>
  static readonly ConditionalWeakTable<DependencyObject, object> attached = new ConditionalWeakTable<DependencyObject, object>();
  /// <summary>
  /// Keys are page roots already handled by Polish, so a second Polish call on the same root
  /// returns at once.
  /// </summary>
  static readonly ConditionalWeakTable<DependencyObject, object> polished = new ConditionalWeakTable<DependencyObject, object>();
  /// <summary>
  /// Returns true only on the first call for a key and records it, so callers use it as a run-once
  /// guard.
  /// </summary>
  static bool Mark(ConditionalWeakTable<DependencyObject, object> cache, DependencyObject key) { object marker; if (cache.TryGetValue(key, out marker)) return false; cache.Add(key, new object()); return true; }
  static Brush Ink(string color) { return (Brush)new BrushConverter().ConvertFromString(color); }
  static void Link(Button button) { button.Background = Brushes.Transparent; button.BorderThickness = new Thickness(0, 0, 0, 1); button.BorderBrush = Brushes.Transparent; button.Foreground = Ink("#85D4FF"); button.Padding = new Thickness(0, 6, 0, 6); button.MinHeight = 30; }
  /// <summary>
  /// Stretches a button to fill its grid cell and drops any fixed width so UniformGrid can size it.
  /// </summary>
  static void SizeAction(Button button) {
    button.HorizontalAlignment = HorizontalAlignment.Stretch; button.ClearValue(FrameworkElement.WidthProperty); button.MinWidth = 0; button.MinHeight = 38; button.Margin = new Thickness(4, 0, 4, 0); button.Padding = new Thickness(8, 9, 8, 9);
    // A reference comparison, so only buttons whose Background is the shared Brushes.Transparent
    // instance (for example ones passed through Link) get the filled style back.
    if (button.Background == Brushes.Transparent) { button.Background = Ink("#173A59"); button.BorderBrush = Ink("#4779A0"); button.BorderThickness = new Thickness(1); button.Foreground = Ink("#DFEAF4"); }
  }

  /// <summary>
  /// Depth-first, root first, over logical children only; each child list is copied before
  /// recursing.
  /// </summary>
  static IEnumerable<DependencyObject> Tree(DependencyObject root) {
    if (root == null) yield break;
    yield return root;
    var logical = LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>().ToArray();
    foreach (var child in logical) foreach (var descendant in Tree(child)) yield return descendant;
  }

  public static void AlignButtonRows(DependencyObject root) {
    // Only wrap panels holding two or more children that are all buttons qualify; the list is
    // materialised first because the loop replaces panels in the tree.
    foreach (var row in Tree(root).OfType<WrapPanel>().Where(p => p.Children.Count >= 2 && p.Children.OfType<Button>().Count() == p.Children.Count).ToArray()) {
      var owner = row.Parent as Panel; if (owner == null) continue;
      // Each button gets a 4 px side margin in SizeAction, so the grid's margin is pulled in by 4
      // to keep the outer edges where they were: a row margin of (10,0,10,0) becomes (6,0,6,0).
      var grid = new UniformGrid { Rows = 1, Columns = row.Children.Count, Margin = new Thickness(row.Margin.Left - 4, row.Margin.Top, row.Margin.Right - 4, row.Margin.Bottom) };
      // Copies the row's Grid and DockPanel placement so the grid takes the same slot in whichever
      // panel type owns it.
      Grid.SetRow(grid, Grid.GetRow(row)); Grid.SetColumn(grid, Grid.GetColumn(row)); Grid.SetColumnSpan(grid, Grid.GetColumnSpan(row)); DockPanel.SetDock(grid, DockPanel.GetDock(row));
      foreach (var button in row.Children.OfType<Button>().ToArray()) { row.Children.Remove(button); SizeAction(button); grid.Children.Add(button); }
      // Inserting at the old index keeps sibling order, which matters for DockPanel and StackPanel
      // layout.
      int index = owner.Children.IndexOf(row); owner.Children.Remove(row); owner.Children.Insert(index, grid);
    }
  }
  public static void Polish(FrameworkElement root, string page) {
    if (root == null || !Mark(polished, root)) return;
    // Snapshot of every control before any change, compared against the tree at the end.
    var retained = new HashSet<Control>(Tree(root).OfType<Control>());
    foreach (var card in Tree(root).OfType<Border>().ToArray()) {
      // Ink builds a new brush each time, so colors are compared rather than brush references;
      // only cards with exactly this fill are changed.
      var fill = card.Background as SolidColorBrush; if (fill == null || fill.Color != ((SolidColorBrush)Ink("#10243B")).Color) continue;
      if (card.Child is TextBox) { card.Padding = new Thickness(0); card.Background = Ink("#0E1D2C"); card.BorderThickness = new Thickness(1); }
      else if (card.Child is Panel || card.Child is Expander) { card.Background = Brushes.Transparent; card.Padding = new Thickness(0, 12, 0, 16); card.Margin = new Thickness(0, 0, 0, 8); card.BorderThickness = new Thickness(0, 0, 0, 1); }
    }
    if (page == "Installation") {
      // First throws if the named scroll viewer is absent; its Content must be a Grid or the cast
      // fails.
      var scroll = Tree(root).OfType<ScrollViewer>().First(v => v.Name == "HomeCardsScroll"); scroll.Margin = new Thickness(0, 8, 0, 0); var cards = (Grid)scroll.Content; cards.ClearValue(FrameworkElement.MinHeightProperty);
      foreach (var cardBorder in cards.Children.OfType<Border>()) if (cardBorder.Child is Grid card) {
        foreach (var row in card.RowDefinitions) { row.MinHeight = 0; row.Height = GridLength.Auto; }
        cardBorder.Padding = new Thickness(0, 6, 0, 12);
        foreach (var text in card.Children.OfType<TextBlock>()) text.Margin = new Thickness(0, 6, 0, 8);
        foreach (var actions in card.Children.OfType<StackPanel>()) actions.Margin = new Thickness(0, 6, 0, 6);
      }
      var picker = Tree(root).OfType<FrameworkElement>().FirstOrDefault(v => v.Name == "GameChannelPickerHost"); if (picker != null) picker.Visibility = Visibility.Collapsed;
      var updateActions = Tree(root).OfType<Grid>().First(g => g.Name == "UpdateActions");
      // Column 0 and column 2 take equal shares of the leftover width, keeping column 1 centered;
      // the grid needs at least three columns.
      updateActions.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star); updateActions.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
      // Hidden still reserves layout space, Collapsed does not; a visible bar is left untouched.
      var progress = Tree(root).OfType<ProgressBar>().First(g => g.Name == "UpdateProgress"); if (progress.Visibility == Visibility.Hidden) progress.Visibility = Visibility.Collapsed;
      foreach (var button in updateActions.Children.OfType<Button>()) { SizeAction(button); button.Margin = new Thickness(0); }
    }
    if (page == "Saves") {
      root.Margin = new Thickness(30, 16, 30, 12);
      // Matches header stacks of exactly four children; the text of the third child becomes the
      // root's automation help text before the header is collapsed.
      foreach (var hiddenHeader in Tree(root).OfType<StackPanel>().Where(p => p.Children.Count == 4 && p.Children[0] is TextBlock && p.Children[1] is TextBlock && p.Children[3] is Border)) { AutomationProperties.SetHelpText(root, ((TextBlock)hiddenHeader.Children[2]).Text); hiddenHeader.Visibility = Visibility.Collapsed; }
      foreach (var border in Tree(root).OfType<Border>().Where(b => b.Child is StackPanel && b.BorderThickness.Bottom == 1)) { border.Padding = new Thickness(0, 8, 0, 10); border.Margin = new Thickness(0, 0, 0, 4); }
      var location = Tree(root).OfType<TextBlock>().First(t => t.Name == "ActiveSaveLocation"); var locationPanel = (StackPanel)location.Parent;
      var locationActions = locationPanel.Children.OfType<WrapPanel>().First();
      // Both are removed before reinsertion because an element cannot have two parents.
      int locationIndex = locationPanel.Children.IndexOf(locationActions); locationPanel.Children.Remove(locationActions); locationPanel.Children.Remove(location);
      var locationContent = new StackPanel(); locationContent.Children.Add(location); locationContent.Children.Add(locationActions);
      var locationExpander = new Expander { Header = "Save folder location", Content = locationContent, Foreground = Ink("#B4C7D8"), FontSize = 12, Margin = new Thickness(0, 8, 0, 8) };
      // Assumes the label sits just before its actions: label at 1 and actions at 2 puts the
      // expander at 1; Math.Max keeps the index at 0 or above.
      locationPanel.Children.Insert(Math.Max(0, locationIndex - 1), locationExpander);
      foreach (var button in Tree(root).OfType<Button>().Where(b => b.Name == "OpenSaveFolder" || b.Name == "OpenSaveBackups" || b.Name == "RefreshSaveBackups")) Link(button);
    }
    if (page == "Repair") {
      // Selects stack panels holding a wrap panel with a verify button; each is expected to
      // contain a DockPanel header, or First throws.
      foreach (var buttonRow in Tree(root).OfType<StackPanel>().Where(p => p.Children.OfType<WrapPanel>().Any(w => w.Children.OfType<Button>().Any(b => b.Name == "VerifyGameFiles" || b.Name == "VerifyLauncherFiles")))) {
        var headerRow = buttonRow.Children.OfType<DockPanel>().First(); headerRow.Margin = new Thickness(0, 0, 0, 10);
        foreach (var detail in buttonRow.Children.OfType<TextBlock>()) { detail.MinHeight = 0; detail.Margin = new Thickness(0, 6, 0, 10); }
        // Cards in column 0 get a right gap and others a left gap, giving 32 px between two
        // side-by-side cards.
        var card = buttonRow.Parent as Border; if (card != null) card.Margin = Grid.GetColumn(card) == 0 ? new Thickness(0, 0, 16, 8) : new Thickness(16, 0, 0, 8);
      }
      foreach (var button in Tree(root).OfType<Button>().Where(b => b.Name == "OpenGameFiles" || b.Name == "MaintenanceLogs")) Link(button);
    }
    if (page == "Diagnostics") {
      var report = Tree(root).OfType<TextBox>().First(t => t.Name == "DiagnosticsReport");
      // The toolbar is the first DockPanel with exactly two wrap panels; the first is kept as
      // primary actions and the second is emptied into the support grid.
      var toolbar = Tree(root).OfType<DockPanel>().First(d => d.Children.OfType<WrapPanel>().Count() == 2);
      var actions = toolbar.Children.OfType<WrapPanel>().First();
      var secondary = toolbar.Children.OfType<WrapPanel>().Last();
      toolbar.Children.Remove(secondary);
      var reportButtons = new WrapPanel();
      // ToArray copies the matches first, since buttons are removed from the collection being
      // read.
      foreach (var button in actions.Children.OfType<Button>().Where(b => b.Name == "ReportDiagnosticBug" || b.Name == "RequestDiagnosticEnhancement").ToArray()) { actions.Children.Remove(button); reportButtons.Children.Add(button); }
      var crashCapture = toolbar.Children.OfType<CheckBox>().First();
      toolbar.Children.Remove(crashCapture);
      var supportContent = new StackPanel();
      var supportPanel = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(-4, 8, -4, 12) };
      // Report buttons come first, then the secondary ones, filling the four columns in that
      // order.
      foreach (var button in reportButtons.Children.OfType<Button>().Concat(secondary.Children.OfType<Button>()).ToArray()) {
        ((Panel)button.Parent).Children.Remove(button);
        button.Margin = new Thickness(4, 0, 4, 0);
        button.Padding = new Thickness(8, 9, 8, 9);
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        supportPanel.Children.Add(button);
      }
      supportContent.Children.Add(supportPanel);
      supportContent.Children.Add(crashCapture);
      var supportExpander = new Expander { Name = "DiagnosticsSupportOptions", Header = "Reports & support options", Content = supportContent, IsExpanded = false, Foreground = Ink("#B4C7D8"), FontSize = 12, Margin = new Thickness(0, 0, 0, 14) };
      DockPanel.SetDock(supportExpander, Dock.Top);
      // Index 1 places the expander second in the toolbar's docking order, right after the first
      // child.
      toolbar.Children.Insert(1, supportExpander);
      foreach (var button in actions.Children.OfType<Button>()) Link(button);
      report.Padding = new Thickness(16); report.FontSize = 12;
      foreach (var button in Tree(root).OfType<Button>().Where(b => b.Name == "MaintenanceLogs")) Link(button);
    }
    if (page == "Console") {
      root.Margin = new Thickness(0);
      var output = Tree(root).OfType<ConsoleOutput>().First(t => t.Name == "GameConsoleOutput"); output.Padding = new Thickness(16); output.FontSize = 12;
      // The command row is found through its pause button; its parent is cast to Panel so the row
      // can be swapped in place.
      var commandRow = Tree(root).OfType<WrapPanel>().First(p => p.Children.OfType<Button>().Any(b => b.Name == "PauseConsole"));
      var owner = (Panel)commandRow.Parent;
      var consolePanel = new UniformGrid { Rows = 1, Columns = 4, Margin = new Thickness(-4, 0, -4, 16) };
      Grid.SetRow(consolePanel, Grid.GetRow(commandRow));
      // Non-button commands keep their natural width and are centered in their cell instead of
      // stretched.
      foreach (var command in commandRow.Children.OfType<FrameworkElement>().ToArray()) {
        commandRow.Children.Remove(command);
        if (command is Button button) SizeAction(button);
        else { command.Margin = new Thickness(4, 0, 4, 0); command.HorizontalAlignment = HorizontalAlignment.Center; }
        consolePanel.Children.Add(command);
      }
      int index = owner.Children.IndexOf(commandRow); owner.Children.Remove(commandRow); owner.Children.Insert(index, consolePanel);
    }
    // Runs after the page changes so rows created or emptied above are handled by their final
    // shape.
    AlignButtonRows(root);
    // No control may be detached during visual refinement.
    var remaining = new HashSet<Control>(Tree(root).OfType<Control>());
    if (retained.Any(c => !remaining.Contains(c))) throw new InvalidOperationException("A tools control was detached during visual refinement: " + page);
  }
  public static void ResetDiagnostics(DependencyObject root) {
    // Collapses the support expander, which Polish creates with that name on the Diagnostics page.
    foreach (var options in Tree(root).OfType<Expander>().Where(e => e.Name == "DiagnosticsSupportOptions")) options.IsExpanded = false;
  }
  public static void Apply(MaintenanceArea area) {
    // Marked on the view, not the area, so a second area wrapping the same view is also skipped.
    if (area == null || !Mark(attached, area.View)) return;
    var tabs = area.Tabs; int selected = tabs.SelectedIndex;
    var host = new Grid(); var views = new List<FrameworkElement>(); Grid.SetRow(host, 1);
    // The page name comes from the tab's position, so tabs must be Repair, Diagnostics, Console in
    // that order; clearing Content frees the view so the host grid can parent it.
    foreach (TabItem item in tabs.Items) { var view = (FrameworkElement)item.Content; Restyle.Apply(view); Polish(view, new[] { "Repair", "Diagnostics", "Console" }[views.Count]); item.Content = null; views.Add(view); host.Children.Add(view); }
    // Removing and re-adding moves the collapsed TabControl to the end of the children; it stays
    // in the tree so its selection can still drive the views.
    area.View.Children.Remove(tabs);
    tabs.Visibility = Visibility.Collapsed;
    area.View.Children.Add(tabs);
    area.View.Children.Add(host);
    foreach (var page in area.View.Children.OfType<StackPanel>()) page.Visibility = Visibility.Collapsed;
    Action show = delegate { for (int i = 0; i < views.Count; i++) views[i].Visibility = i == tabs.SelectedIndex ? Visibility.Visible : Visibility.Collapsed; };
    // SelectionChanged bubbles up from nested selectors, so only events raised by the TabControl
    // itself trigger a refresh.
    tabs.SelectionChanged += delegate(object s, SelectionChangedEventArgs e) { if (e.Source == tabs) show(); };
    // A missing selection (-1) falls back to the first tab; show is called explicitly because
    // setting an unchanged index raises no event.
    tabs.SelectedIndex = selected < 0 ? 0 : selected; show();
  }
}
