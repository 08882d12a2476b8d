/*
 * Builds modal, borderless, rounded dialogs in the app's own style instead of system message
 * boxes. Shell creates the window, whose content is a Border wrapping a StackPanel that holds the
 * translated title. Confirm and Info then build their body and append it to that StackPanel. Both
 * block on ShowDialog, and Confirm reads the user's choice from a local flag that its button
 * handlers set before closing. All visible text passes through Lang.T.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace JalsaNex;

// Стеклянные диалоги в стиле приложения вместо системных MessageBox: свой чип, шапка,
// капсульные кнопки. Оформление то же, что у Окна помощи — один язык во всём.
internal static class Dialogs
{
    // Возвращает true, если пользователь подтвердил.
    public static bool Confirm(Window owner, string title, string message,
                               string confirmText = "Продолжить", bool danger = false)
    {
        // Only the OK handler sets this to true, so any close that does not go through OK returns
        // false.
        bool result = false;
        var win = Shell(owner, title, 460);
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = Lang.T(message), FontFamily = Theme.Font, FontSize = 13.5,
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 22), LineHeight = 20
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = Theme.Btn("Отмена", "ghost", null);
        cancel.Margin = new Thickness(0, 0, 10, 0);
        cancel.Click += (s, e) => { result = false; win.Close(); };
        // The danger flag swaps the primary accent style for the danger style and brush, for
        // destructive actions.
        var ok = danger
            ? Theme.Btn(confirmText, "danger", Theme.Danger)
            : Theme.Btn(confirmText, "primary", Theme.Accent);
        ok.Click += (s, e) => { result = true; win.Close(); };
        row.Children.Add(cancel);
        row.Children.Add(ok);
        body.Children.Add(row);
        // вкладываем содержимое внутрь стеклянной рамки Shell
        ((StackPanel)((Border)win.Content).Child).Children.Add(body);
        // ShowDialog blocks until a handler calls Close, so result has its final value by the time
        // it is returned.
        win.ShowDialog();
        return result;
    }

    // Уведомление из одной строки.
    public static void Info(Window owner, string title, string message) => Info(owner, title, new[] { message });

    // Простое уведомление-список (например, по итогам применения профиля).
    public static void Info(Window owner, string title, IEnumerable<string> lines)
    {
        var win = Shell(owner, title, 520);
        var body = new StackPanel();
        var list = new StackPanel();
        // Each line is translated and then prefixed with a bullet; an empty sequence leaves just
        // the title and the button.
        foreach (var l in lines)
            list.Children.Add(new TextBlock
            {
                Text = "•  " + Lang.T(l), FontFamily = Theme.Font, FontSize = 12.5,
                Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            });
        // MaxHeight 320 caps the list, so long lists scroll instead of stretching the window,
        // which otherwise sizes its height to its content.
        var scroll = new ScrollViewer { Content = list, MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 20), PanningMode = PanningMode.VerticalOnly };
        body.Children.Add(scroll);
        var ok = Theme.Btn("Готово", "primary", null);
        ok.HorizontalAlignment = HorizontalAlignment.Right;
        ok.Click += (s, e) => win.Close();
        body.Children.Add(ok);
        ((StackPanel)((Border)win.Content).Child).Children.Add(body);
        win.ShowDialog();
    }

    // Общая «стеклянная» оболочка: та же, что у Окна помощи.
    private static Window Shell(Window owner, string title, double width)
    {
        // The caller fixes the width (460 for Confirm, 520 for Info), while SizeToContent lets the
        // height follow the body. WPF requires WindowStyle.None when AllowsTransparency is true,
        // and the transparent background lets the rounded border corners show.
        var win = new Window
        {
            Title = Lang.T(title), Width = width, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = owner,
            Background = Brushes.Transparent, AllowsTransparency = true
        };

        var root = new Border
        {
            Background = Theme.Bg2,
            BorderBrush = Theme.LineStrong, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(26),
            Effect = Theme.SoftShadow()
        };
        var col = new StackPanel();
        col.Children.Add(new TextBlock
        {
            Text = Lang.T(title), FontFamily = Theme.Font, FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = Theme.Ink, Margin = new Thickness(0, 0, 0, 14)
        });
        root.Child = col;
        win.Content = root;
        // With no title bar, dragging anywhere on the window moves it; DragMove throws if the left
        // button is no longer pressed, and the empty catch absorbs that.
        win.MouseLeftButtonDown += (s, e) => { try { win.DragMove(); } catch { } };
        return win;
    }
}
