/*
 * Static factories for the shared WPF building blocks: pills and state badges, a vertical scroll
 * viewer, card-style sections, stacks and page headings. All are styled from Theme, and the text
 * they create goes through Lang.T.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalsaNex;

internal static class UI
{
    /// <summary>
    /// Without bg, the background is the foreground colour at alpha 28, which requires fg to be a
    /// SolidColorBrush or the cast throws. Text is translated first, then upper-cased. A radius of
    /// 999 gives round ends at any height.
    /// </summary>
    public static Border Pill(string text, Brush fg, Brush? bg = null) => new()
    {
        Background = bg ?? Theme.Alpha(((SolidColorBrush)fg).Color, 28),
        CornerRadius = new CornerRadius(999),
        Padding = new Thickness(10, 3, 10, 3),
        Child = new TextBlock
        {
            Text = Lang.T(text).ToUpperInvariant(),
            FontFamily = Theme.Font, FontSize = 10.5, FontWeight = FontWeights.Medium,
            Foreground = fg,
        },
    };

    /// <summary>
    /// Active is shown in the warning colour and Off in mint; any value not listed falls back to
    /// the muted "unknown" pill.
    /// </summary>
    public static Border StatePill(TState st) => st switch
    {
        TState.Active => Pill("активна", Theme.Warn),
        TState.Off => Pill("отключена", Theme.Mint),
        TState.Absent => Pill("отсутствует", Theme.Dim),
        _ => Pill("неизвестно", Theme.Muted),
    };

    /// <summary>
    /// With horizontal scrolling disabled, content is measured to the viewport width and must wrap.
    /// Touch panning is vertical only.
    /// </summary>
    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Padding = new Thickness(0),
        PanningMode = PanningMode.VerticalOnly,
    };

    /// Карточка-таблица: строки внутри, без тени, линии - между строками.
    public static Border Section(IList<FrameworkElement> rows)
    {
        // Only Border rows get restyled; every other element only loses its margin.
        var panel = new StackPanel();
        for (var i = 0; i < rows.Count; i++)
        {
            var r = rows[i];
            if (r is Border b)
            {
                b.Background = Brushes.Transparent;
                b.CornerRadius = new CornerRadius(0);
                b.BorderBrush = Theme.Line;
                // Every row except the last gets a 1-pixel bottom line. With three rows, rows 0
                // and 1 get lines and row 2 none, so the card's own border is not doubled.
                b.BorderThickness = new Thickness(0, 0, 0, i == rows.Count - 1 ? 0 : 1);
                b.Padding = new Thickness(12, 10, 12, 10);
                // нижний отступ содержимого строки убираем
                if (b.Child is FrameworkElement fe && fe.Margin.Bottom > 0)
                    fe.Margin = new Thickness(fe.Margin.Left, fe.Margin.Top, fe.Margin.Right, 0);
            }
            r.Margin = new Thickness(0);
            panel.Children.Add(r);
        }
        // Each section adds an 8-pixel bottom margin, which spaces consecutive cards.
        return new Border
        {
            Background = Theme.Bg2,
            BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Margin = new Thickness(0, 0, 0, 8),
            Child = panel,
        };
    }

    public static StackPanel VStack(double spacing = 0) => new()
    {
        Orientation = Orientation.Vertical,
    };

    /// <summary>
    /// The title's 8-pixel bottom margin and PageSub's 18 set the spacing from title to subtitle to
    /// page content.
    /// </summary>
    public static TextBlock PageTitle(string text) => new()
    {
        Text = Lang.T(text), FontFamily = Theme.Font, FontSize = 22, FontWeight = FontWeights.Medium,
        Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
    };

    public static TextBlock PageSub(string text) => new()
    {
        Text = Lang.T(text), FontFamily = Theme.Font, FontSize = 13,
        Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 18),
    };
}
