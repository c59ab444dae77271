using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TimeSplitters.Launcher {
  // Shared shell and Settings presentation primitives.
  public static class PageTheme {
    public static Brush Brush(string value) { return Ui.Brush(value); }
    // The shared page-header idiom: a small cyan category word above
    // the page title, then a short grey description and a divider.
    public static StackPanel Header(string category, string title, string description) {
      StackPanel panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
      TextBlock categoryText = Text(category, 11, "#86CDFF");
      categoryText.FontWeight = FontWeights.SemiBold;
      panel.Children.Add(categoryText);
      TextBlock titleText = Text(title, 28, "#E4EDF5");
      titleText.FontWeight = FontWeights.SemiBold;
      titleText.Margin = new Thickness(0, 5, 0, 7);
      panel.Children.Add(titleText);
      panel.Children.Add(Text(description, 13, "#AFC3D5"));
      panel.Children.Add(new Border { Height = 1, Background = Brush("#2D455C"), Margin = new Thickness(0, 16, 0, 12) });
      return panel;
    }
    // The navigation shell's quiet status/category chip: a tinted
    // CornerRadius-4 border around a tiny 600-weight label, sized to
    // its content rather than stretching the way buttons do. Callers
    // place it themselves.
    public static Border Badge(string label, StatusTone tone = StatusTone.Info) {
      Border badge = new Border {
        CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1),
        Padding = new Thickness(9, 4, 9, 4), HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center, Child = Text(label, 11, "#E4EDF5")
      };
      ((TextBlock)badge.Child).FontWeight = FontWeights.SemiBold;
      SetBadge(badge, label, tone);
      return badge;
    }

    // Updates an existing badge's text and colors in place, without
    // rebuilding it — for badges whose tone/label changes over time
    // (e.g. the live version/release indicator).
    public static void SetBadge(Border badge, string label, StatusTone tone) {
      TextBlock text = (TextBlock)badge.Child;
      text.Text = label;
      text.Foreground = Brush(tone == StatusTone.Warning ? "#FFDAA6" : tone == StatusTone.Success ? "#A6E6D5" : tone == StatusTone.Info ? "#B4DFFF" : "#B9CAD9");
      badge.Background = Brush(tone == StatusTone.Warning ? "#423322" : tone == StatusTone.Success ? "#173D3B" : tone == StatusTone.Info ? "#1B3852" : "#213245");
      badge.BorderBrush = Brush(tone == StatusTone.Warning ? "#806441" : tone == StatusTone.Success ? "#3D7069" : tone == StatusTone.Info ? "#3B6281" : "#40556B");
    }
    // A titled card appended to the parent; callers fill the returned panel.
    public static StackPanel Section(Panel parent, string title, string description) {
      StackPanel section = new StackPanel();
      TextBlock titleText = Text(title, 17, "#E4EDF5");
      titleText.FontWeight = FontWeights.SemiBold;
      section.Children.Add(titleText);
      if (description.Length > 0) {
        TextBlock descriptionText = Text(description, 13, "#B4C7D8");
        descriptionText.Margin = new Thickness(0, 4, 0, 10);
        section.Children.Add(descriptionText);
      }
      Border card = Card(section);
      card.Margin = new Thickness(0, 0, 0, 14);
      parent.Children.Add(card);
      return section;
    }
    public static Expander Details(Panel parent, string title, params UIElement[] items) {
      StackPanel content = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
      foreach (UIElement item in items) content.Children.Add(item);
      Expander expander = new Expander { Header = title, Content = content, IsExpanded = false, Foreground = Brush("#B4C7D8"), FontSize = 12, Margin = new Thickness(0, 10, 0, 0) };
      parent.Children.Add(expander);
      return expander;
    }
    public static TextBlock Text(string text, int size, string color = "#E4EDF5") { return new TextBlock { Text = text, FontSize = size, Foreground = Brush(color), TextWrapping = TextWrapping.Wrap }; }
    public static Border Card(UIElement child) { return new Border { Background = Brush("#122233"), BorderBrush = Brush("#2D455C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(16), Child = child }; }
    public static void Primary(Button button) { button.Background = Brush("#A7D9FA"); button.Foreground = Brush("#0B2337"); button.BorderBrush = Brush("#D6EBFA"); }
    public static void Secondary(Button button) { button.Background = Brush("#1C3349"); button.Foreground = Brush("#DFEAF4"); button.BorderBrush = Brush("#405D76"); }

    public static ResourceDictionary Tabs() { return Ui.LoadTheme("TabsTheme.xaml"); }
    public static ResourceDictionary Resources() { return Ui.LoadTheme("PageTheme.xaml"); }
  }
}
