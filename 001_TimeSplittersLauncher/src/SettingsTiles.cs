/*
 * Stacks the panel's children top to bottom in one or two columns, putting each tile in the
 * shorter column. MeasureOverride and ArrangeOverride both run the same LayoutCards walk, so the
 * arrange pass places children using the DesiredSize heights from the measure pass.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace TimeSplitters.Launcher {
public sealed class SettingsTiles : Panel {
    public int ColumnCount {
        get;
        private set;
    }
    public SettingsTiles(string name) {
        this.Name = name;
    }
    /// <summary>
    /// LayoutCards reads IsExpanded only during layout, so an expand or collapse needs this new
    /// measure and arrange.
    /// </summary>
    public void Reflow() {
        InvalidateMeasure();
    }
    private Size LayoutCards(double width, bool measure) {
        if (double.IsInfinity(width)) {
            width = 860d;
        }
        width = Math.Max(0d, width);
        // A lone child stays in one column even on wide windows.
        ColumnCount = width >= 720d && Children.Count > 1 ? 2 : 1;
        // Example: width 1000 gives (1000 - 12) / 2 = 494 per column, leaving a 12-unit gap.
        double columnWidth = Math.Max(0d, (width - (ColumnCount - 1) * 12) / ColumnCount);
        double[] columnHeights = new double[ColumnCount];
        int localColumn = 0;
        foreach (UIElement child in Children) {
            Border border = child as Border;
            bool isBindingsTile = border != null && object.Equals(border.Tag, "bindings");
            bool spansAllColumns = child is TextBlock
                || (isBindingsTile && border.Child is Expander && ((Expander)border.Child).IsExpanded);
            // Ties go to column 0; column 1 wins only when strictly shorter.
            int column = ColumnCount == 2 && columnHeights[1] < columnHeights[0] ? 1 : 0;
            if (border != null && object.Equals(border.Tag, "local")) {
                localColumn = column;
            }
            // A collapsed bindings tile takes the local tile's column, or column 0 if no local
            // tile came before it.
            if (isBindingsTile && !spansAllColumns) {
                column = localColumn;
            }
            // Spanning items start below the tallest column, then raise every column to their
            // bottom.
            double y = spansAllColumns ? columnHeights.Max() : columnHeights[column];
            double childWidth = spansAllColumns ? width : columnWidth;
            if (measure) {
                child.Measure(new Size(childWidth, double.PositiveInfinity));
            } else {
                child.Arrange(new Rect(spansAllColumns ? 0d : column * (columnWidth + 12d), y, childWidth, child.DesiredSize.Height));
            }

            if (spansAllColumns) {
                for (int i = 0; i < ColumnCount; i++) {
                    columnHeights[i] = y + child.DesiredSize.Height;
                }
            } else {
                columnHeights[column] = y + child.DesiredSize.Height;
            }
        }
        return new Size(width, columnHeights.Max());
    }
    protected override Size MeasureOverride(Size availableSize) {
        return LayoutCards(availableSize.Width, true);
    }
    protected override Size ArrangeOverride(Size finalSize) {
        LayoutCards(finalSize.Width, false);
        return finalSize;
    }
}
}
