/*
 * Parses release-note markdown into a flat list of blocks holding nested inline nodes, then
 * renders those blocks into a read-only WPF FlowDocument. ReleaseNotesDocument.Parse normalizes
 * line endings, caps the input, sorts each line into a fence, blank, heading, rule, list item,
 * quote or paragraph text, and runs each block's text through the recursive Inline parser.
 * ReleaseNotesMarkdown.SetMarkdown then styles one Paragraph per block and gathers consecutive
 * items that share a Group number into one List. Links are checked by TryLink when parsed and
 * again when clicked, and opening them is left to the callback given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TimeSplitters.Launcher {
  // A compact CommonMark-subset renderer for GitHub release bodies. It builds
  // raw text lines into structured blocks and inlines, then maps those to a
  // FlowDocument. Styling stays with the theme; there is no HTML browser engine.
  public sealed class ReleaseNotesMarkdown : RichTextBox {
    /// <summary>
    /// May be null; clicks are then marked handled and nothing is opened.
    /// </summary>
    private readonly Action<string> openLink;

    public ReleaseNotesMarkdown(Action<string> openLink = null) {
      this.openLink = openLink;
      IsReadOnly = true;
      // Without this, the Hyperlinks inside the RichTextBox would not respond to clicks.
      IsDocumentEnabled = true;
      Background = Brushes.Transparent;
      Foreground = PageTheme.Brush("#CCDCE8");
      BorderThickness = new Thickness(0);
      Padding = new Thickness(0);
      FontSize = 12;
      VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
      HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
      // Parsing "" yields no blocks, so the control starts with an empty but themed document.
      SetMarkdown("");
    }

    // Allows absolute HTTP(S) destinations; rejects embedded credentials,
    // missing hosts, control bytes, and unusually long values.
    public static bool TryLink(string value, out Uri uri) { return ReleaseNotesDocument.TryLink(value, out uri); }

    public void SetMarkdown(string source) {
      // Copies the control's foreground so that unstyled runs match the theme colour set above.
      FlowDocument document = new FlowDocument {
        PagePadding = new Thickness(0), FontFamily = new FontFamily("Segoe UI"),
        FontSize = 12, Foreground = Foreground
      };
      // The List being filled and the Group of its items; any non-item block clears it, so the
      // next item always opens a new List.
      List list = null;
      int lastGroup = -1;
      foreach (NotesBlock block in ReleaseNotesDocument.Parse(source)) {
        Paragraph p = new Paragraph { Margin = new Thickness(0, 0, 0, 10), LineHeight = 20 };
        if (block.Kind == "code") {
          p.Inlines.Add(new Run(block.Text));
          p.FontFamily = new FontFamily("Consolas");
          p.Background = PageTheme.Brush("#0B1826");
          p.Padding = new Thickness(10);
          p.Margin = new Thickness(0, 4, 0, 12);
        } else Inline(p.Inlines, block.Inlines);
        if (block.Kind == "heading") {
          // Level 1 gives 20, level 2 gives 17, and levels 3 to 6 all give 15.
          p.FontSize = block.Level == 1 ? 20 : block.Level == 2 ? 17 : 15;
          p.FontWeight = FontWeights.SemiBold;
          p.Foreground = PageTheme.Brush("#CDE8FC");
          p.Margin = new Thickness(0, 10, 0, 10);
        }
        if (block.Kind == "item") p.Margin = new Thickness(8 + block.Indent * 4, 0, 0, 5);
        if (block.Kind == "quote") {
          p.BorderBrush = PageTheme.Brush("#86CDFF"); p.BorderThickness = new Thickness(2, 0, 0, 0);
          p.Padding = new Thickness(10, 3, 0, 3);
        }
        if (block.Kind == "rule") { p.BorderBrush = PageTheme.Brush("#2D455C"); p.BorderThickness = new Thickness(0, 0, 0, 1); p.Margin = new Thickness(0, 8, 0, 12); }
        if (block.Kind == "item") {
          // A change of Group starts a new List. A "•" marker gives discs and a numeric marker
          // gives decimals, and padding grows with indent, e.g. indent 4 gives 23 + 16 = 39.
          if (list == null || lastGroup != block.Group) {
            list = new List { MarkerStyle = block.Marker == "•" ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal, Padding = new Thickness(23 + block.Indent * 4, 0, 0, 0), Margin = new Thickness(0, 0, 0, 8) };
            int start;
            // "3." trims to "3", so the list starts at 3; a value that fails to parse or is not
            // positive keeps the default start.
            if (int.TryParse(block.Marker.TrimEnd('.'), out start) && start > 0) list.StartIndex = start;
            document.Blocks.Add(list); lastGroup = block.Group;
          }
          p.Margin = new Thickness(0, 0, 0, 5);
          list.ListItems.Add(new ListItem(p));
        } else {
          list = null;
          document.Blocks.Add(p);
        }
      }
      Document = document;
      // A reused control would otherwise keep the scroll offset of the previous notes.
      ScrollToHome();
    }

    /// <summary>
    /// Text and code nodes become Runs; every other node becomes a span whose children are rendered
    /// into it recursively. Kinds not recognised fall back to a plain Span.
    /// </summary>
    private void Inline(InlineCollection target, IEnumerable<NotesInline> nodes) {
      foreach (NotesInline node in nodes) {
        if (node.Kind == "text" || node.Kind == "code") {
          Run run = new Run(node.Text);
          if (node.Kind == "code") { run.FontFamily = new FontFamily("Consolas"); run.Background = PageTheme.Brush("#0B1826"); }
          target.Add(run);
          continue;
        }
        Span span = node.Kind == "bold" ? new Bold() : node.Kind == "italic" ? new Italic() : new Span();
        if (node.Kind == "strike") span.TextDecorations = TextDecorations.Strikethrough;
        if (node.Kind == "link") {
          Hyperlink link = new Hyperlink { NavigateUri = new Uri(node.Url), ToolTip = node.Url, Foreground = PageTheme.Brush("#86CDFF"), Focusable = true };
          // The target is checked again at click time, and only its absolute form reaches the
          // callback.
          link.RequestNavigate += (s, e) => { e.Handled = true; Uri u; if (TryLink(e.Uri.AbsoluteUri, out u) && openLink != null) openLink(u.AbsoluteUri); };
          span = link;
        }
        Inline(span.Inlines, node.Children);
        target.Add(span);
      }
    }
  }

  /// <summary>
  /// Kind is one of text, code, bold, italic, strike or link; Url is set only for links, and
  /// Children only for the span kinds.
  /// </summary>
  public sealed class NotesInline { public string Kind = "text", Text = "", Url; public readonly List<NotesInline> Children = new List<NotesInline>(); }
  /// <summary>
  /// Level is used only by headings; Indent, Group and Marker only by list items.
  /// </summary>
  public sealed class NotesBlock { public string Kind = "paragraph", Text = "", Marker; public int Level, Indent, Group; public readonly List<NotesInline> Inlines = new List<NotesInline>(); }

  // CommonMark blocks: ATX/setext headings, list items, quotes, fenced code,
  // and thematic breaks. Inline: emphasis, code, links.
  public static class ReleaseNotesDocument {
    /// <summary>
    /// Up to three leading spaces and one to six hashes; trailing hashes are dropped, so "## Fixes
    /// ##" gives level 2 with the text "Fixes".
    /// </summary>
    private static readonly Regex Heading = new Regex(@"^ {0,3}(#{1,6})\s+(.+?)\s*#*\s*$");
    /// <summary>
    /// Group 1 is the raw indent; the marker is -, + or *, or up to nine digits followed by "." or
    /// ")".
    /// </summary>
    private static readonly Regex Item = new Regex(@"^(\s*)([-+*]|\d{1,9}[.)])\s+(.+)$");
    /// <summary>
    /// Three or more of the same -, * or _ character, which may be separated by spaces, e.g. "* *
    /// *".
    /// </summary>
    private static readonly Regex Rule = new Regex(@"^ {0,3}([-*_])(?:\s*\1){2,}\s*$");

    public static bool TryLink(string value, out Uri uri) {
      uri = null;
      // The value must be at most 4096 characters, contain no CR, LF or tab, be absolute http or
      // https with a host, and carry no user info.
      if (value != null && value.Length <= 4096 && value.IndexOfAny(new[] { '\r', '\n', '\t' }) < 0 && Uri.TryCreate(value, UriKind.Absolute, out uri)
          && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) && uri.Host.Length > 0) { return uri.UserInfo.Length == 0; }
      return false;
    }
    private static NotesBlock Block(string text, string kind = "paragraph", int level = 0) {
      NotesBlock block = new NotesBlock { Kind = kind, Level = level, Text = text };
      // Block text is parsed for inlines at depth 0.
      Inline(block.Inlines, text, 0); return block;
    }

    public static List<NotesBlock> Parse(string source) {
      // CRLF and lone CR both become LF before splitting.
      source = (source ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
      // At most 64000 characters and 512 lines are read; either cap sets the flag that appends the
      // notice at the end.
      bool shortened = source.Length > 64000; if (shortened) source = source.Substring(0, 64000);
      string[] lines = source.Split('\n');
      int total = Math.Min(lines.Length, 512);
      shortened |= lines.Length > total;
      List<NotesBlock> result = new List<NotesBlock>();
      StringBuilder paragraph = new StringBuilder();
      int number = 0, group = 0, itemIndent = -1; bool numbered = false, inItem = false;
      Action flush = delegate { if (paragraph.Length > 0) { result.Add(Block(paragraph.ToString())); paragraph.Clear(); } };
      for (int i = 0; i < total; i++) {
        string line = lines[i], trimmed = line.TrimStart();
        if (trimmed.StartsWith("```") || trimmed.StartsWith("~~~")) {
          flush(); inItem = false;
          // Counts the opening run, e.g. three for "```csharp"; the info string after it is
          // ignored.
          char marker = trimmed[0]; int open = 0; while (open < trimmed.Length && trimmed[open] == marker) open++;
          StringBuilder code = new StringBuilder();
          while (++i < total) {
            string close = lines[i].Trim();
            // The fence closes on a line that consists only of the fence character and is at least
            // as long as the opening run. An unclosed fence takes every remaining line.
            if (close.Length >= open && close.Trim(marker).Length == 0) break;
            code.AppendLine(lines[i]);
          }
          // Removes the newline that AppendLine added after the last code line.
          result.Add(new NotesBlock { Kind = "code", Text = code.ToString().TrimEnd('\r', '\n') });
          continue;
        }
        if (string.IsNullOrWhiteSpace(line)) { flush(); inItem = false; continue; }
        Match h = Heading.Match(line);
        // A line followed by a line made only of = or - is a setext heading. This check runs
        // before Rule, so such an underline is consumed here and never becomes a rule.
        if (h.Success || (i + 1 < total && Regex.IsMatch(lines[i + 1], @"^ {0,3}(=+|-+)\s*$"))) {
          flush(); inItem = false;
          int level = h.Success ? h.Groups[1].Length : lines[i + 1].TrimStart()[0] == '=' ? 1 : 2;
          result.Add(Block(h.Success ? h.Groups[2].Value : line, "heading", level));
          // Skips the underline line.
          if (!h.Success) i++;
          continue;
        }
        if (Rule.IsMatch(line)) { flush(); inItem = false; result.Add(new NotesBlock { Kind = "rule" }); continue; }
        Match item = Item.Match(line);
        if (item.Success) {
          flush();
          // Indent is capped at 24, which limits how far nested items are pushed right.
          bool nextNumbered = char.IsDigit(item.Groups[2].Value[0]); int indent = Math.Min(item.Groups[1].Length, 24);
          // A new group begins when the previous line was not an item, or when the marker type or
          // the indent changes. A numbered group starts at its first number, e.g. "5." gives 5,
          // while "0." stays at 1.
          if (!inItem || nextNumbered != numbered || indent != itemIndent) {
            group++; number = 1;
            if (nextNumbered) { int start; if (int.TryParse(item.Groups[2].Value.TrimEnd('.', ')'), out start) && start > 0) number = start; }
          }
          NotesBlock block = Block(item.Groups[3].Value, "item");
          block.Indent = indent; block.Group = group;
          // Numbers count up within the group regardless of the digits written, so "1. 1. 1."
          // renders as 1., 2., 3., and ")" markers become ".".
          block.Marker = nextNumbered ? (number++) + "." : "•";
          result.Add(block); inItem = true; numbered = nextNumbered; itemIndent = indent;
          continue;
        }
        // Any other line ends the item run, so text that follows joins a paragraph, not the item.
        inItem = false;
        // Drops one ">" and the spaces after it; each quote line becomes its own block.
        if (trimmed.StartsWith(">")) { flush(); result.Add(Block(trimmed.Substring(1).TrimStart(), "quote")); continue; }
        // Consecutive text lines are joined with single spaces into one paragraph.
        if (paragraph.Length > 0) paragraph.Append(' ');
        paragraph.Append(line.Trim());
      }
      flush();
      if (shortened) result.Add(Block("Notes shortened for display. View the complete release on GitHub."));
      return result;
    }

    private static void Link(List<NotesInline> target, string label, string destination, int depth) {
      Uri uri;
      // An invalid destination keeps only the label as text. Labels are parsed with links turned
      // off, so links never nest.
      if (!TryLink(destination, out uri)) { Inline(target, label, depth + 1, false); return; }
      NotesInline node = new NotesInline { Kind = "link", Url = uri.AbsoluteUri };
      Inline(node.Children, label, depth + 1, false); target.Add(node);
    }

    /// <summary>
    /// Starting at '[', finds the matching ']' while counting nested brackets and skipping escaped
    /// characters. It then needs '(' right away and a matching ')' with at most eight levels of
    /// nesting. For [a](b "t") the label is a, the destination is b, and end is the index after
    /// ')'.
    /// </summary>
    private static bool ReadLink(string text, int start, out string label, out string destination, out int end) {
      label = destination = ""; end = start;
      int close = -1, nested = 0;
      for (int j = start + 1; j < text.Length && close < 0; j++) { if (text[j] == '\\') j++; else if (text[j] == '[') nested++; else if (text[j] == ']' && nested-- == 0) close = j; }
      if (close < 0 || close + 1 >= text.Length || text[close + 1] != '(') return false;
      int depth = 1;
      for (int i = close + 2; i < text.Length; i++) {
        if (text[i] == '\\') { i++; continue; }
        if (text[i] == '(' && ++depth > 8) return false;
        if (text[i] == ')' && --depth == 0) {
          label = text.Substring(start + 1, close - start - 1);
          destination = text.Substring(close + 2, i - close - 2).Trim();
          // An angle-bracket destination keeps what lies inside the brackets; otherwise a title
          // that starts with a space and a quote is cut off.
          if (destination.StartsWith("<") && destination.IndexOf('>') > 0) destination = destination.Substring(1, destination.IndexOf('>') - 1);
          else { int titleStart = destination.IndexOf(" \"", StringComparison.Ordinal); if (titleStart >= 0) destination = destination.Substring(0, titleStart); }
          end = i + 1; return true;
        }
      }
      return false;
    }

    private static void Inline(List<NotesInline> target, string text, int depth, bool allowLinks = true) {
      // Past eight levels the rest is kept as one raw text node, neither parsed nor HTML-decoded.
      if (depth >= 8) { target.Add(new NotesInline { Text = text }); return; }
      StringBuilder plain = new StringBuilder();
      // Plain text is HTML-decoded, so "&amp;" shows as "&"; code spans are not decoded.
      Action flush = delegate { if (plain.Length > 0) { target.Add(new NotesInline { Text = WebUtility.HtmlDecode(plain.ToString()) }); plain.Clear(); } };
      for (int i = 0; i < text.Length; i++) {
        char c = text[i];
        // A backslash before one of these punctuation characters makes that character literal.
        if (c == '\\' && i + 1 < text.Length && "\\`*_{}[]()#+-.!>~".IndexOf(text[i + 1]) >= 0) { plain.Append(text[++i]); continue; }
        bool image = c == '!' && i + 1 < text.Length && text[i + 1] == '[';
        string label, destination; int linkEnd;
        if (allowLinks && (c == '[' || image) && ReadLink(text, i + (image ? 1 : 0), out label, out destination, out linkEnd)) {
          flush();
          // Images are never loaded; a fixed placeholder stands in their place.
          if (image) target.Add(new NotesInline { Text = "[Image: view on GitHub]" }); else Link(target, label, destination, depth);
          i = linkEnd - 1; continue;
        }
        int close; Uri uri;
        // Angle-bracket autolinks count only when their content passes TryLink; otherwise "<"
        // stays literal.
        if (allowLinks && c == '<' && (close = text.IndexOf('>', i + 1)) > i + 1
            && TryLink(text.Substring(i + 1, close - i - 1), out uri)) { flush(); Link(target, uri.AbsoluteUri, uri.AbsoluteUri, depth); i = close; continue; }
        if (c == '`') {
          int size = 1; while (i + size < text.Length && text[i + size] == '`') size++;
          // A run of n backticks closes at the next run of the same length, so "``a`b``" gives
          // code "a`b". An unmatched run falls through as text.
          string marker = new string('`', size); int end = text.IndexOf(marker, i + size, StringComparison.Ordinal);
          if (end >= 0) { flush(); target.Add(new NotesInline { Text = text.Substring(i + size, end - i - size), Kind = "code" }); i = end + size - 1; continue; }
        }
        if ((c == '*' || c == '_' || (c == '~' && i + 1 < text.Length && text[i + 1] == '~'))) {
          // A doubled marker gives bold, or strike for "~~"; a single * or _ gives italic, and a
          // single ~ is never treated as a marker.
          int size = i + 1 < text.Length && text[i + 1] == c ? 2 : 1; string marker = new string(c, size);
          int end = text.IndexOf(marker, i + size, StringComparison.Ordinal);
          // An underscore that follows a letter or digit stays literal, so snake_case names are
          // left intact.
          bool word = c == '_' && i > 0 && char.IsLetterOrDigit(text[i - 1]);
          // The content must be non-empty and must not start or end with whitespace, e.g. "**hi**"
          // gives bold "hi" but "** hi**" does not.
          if (!word && end > i + size && !char.IsWhiteSpace(text[i + size]) && !char.IsWhiteSpace(text[end - 1])) {
            flush(); NotesInline node = new NotesInline { Kind = c == '~' ? "strike" : size == 2 ? "bold" : "italic" };
            Inline(node.Children, text.Substring(i + size, end - i - size), depth + 1, allowLinks); target.Add(node);
            i = end + size - 1; continue;
          }
        }
        // Bare URLs are detected only at the start of the text or after whitespace, "(" or "<".
        bool automatic = allowLinks && (i == 0 || char.IsWhiteSpace(text[i - 1]) || "(<".IndexOf(text[i - 1]) >= 0)
          && (text.Length - i >= 8 && text.Substring(i, 8).Equals("https://", StringComparison.OrdinalIgnoreCase)
              || text.Length - i >= 7 && text.Substring(i, 7).Equals("http://", StringComparison.OrdinalIgnoreCase));
        if (automatic) {
          int end = i; while (end < text.Length && !char.IsWhiteSpace(text[end]) && "<>\"".IndexOf(text[end]) < 0) end++;
          // Trailing sentence punctuation is trimmed from the captured text.
          string url = text.Substring(i, end - i).TrimEnd('.', ',', ';', ':', '!');
          int balance = 0; foreach (char item in url) if (item == '(') balance++; else if (item == ')') balance--;
          // A trailing ")" is dropped while there are more ")" than "(", so a URL written inside
          // parentheses loses the closing one.
          while (balance < 0 && url.EndsWith(")", StringComparison.Ordinal)) { url = url.Substring(0, url.Length - 1); balance++; }
          // The index moves only past the kept URL, so trimmed characters are read again as plain
          // text.
          if (TryLink(url, out uri)) { flush(); Link(target, url, url, depth); i += url.Length - 1; continue; }
        }
        plain.Append(c);
      }
      flush();
    }
  }
}
