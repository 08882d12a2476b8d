/*
 * Builds the main window frame: a navigation sidebar on the left and a content host on the right,
 * with a warning banner above the host when running without admin rights. Each section key maps to
 * a page factory; Navigate creates a page on its first visit, caches it, swaps it into the host,
 * and then restyles every sidebar item to mark the active one. Each sidebar item keeps its accent
 * bar, label and accent brush in its Tag, so Navigate can restyle it without searching the tree.
 * Static fields set by startup code are read while the window is built, and the elevated relaunch
 * releases the single-instance lock first and retakes it if the relaunch fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;

namespace JalsaNex;

// Каркас окна: сайдбар слева, страницы справа.
internal class MainWindow : Window
{
    /// <summary>
    /// Key of the page last shown; the hover handlers compare against it so the active item keeps
    /// its highlight.
    /// </summary>
    private string _current;
    private readonly string _initial;
    private readonly ContentControl _host = new();
    /// <summary>
    /// Only keys registered here are valid Navigate targets.
    /// </summary>
    private readonly Dictionary<string, Func<FrameworkElement>> _factories = new();
    /// <summary>
    /// Pages are built once and reused, so whatever state a page holds survives switching away and
    /// back.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _cache = new();
    /// <summary>
    /// Filled by NavItem and walked by Navigate to restyle every item.
    /// </summary>
    private readonly Dictionary<string, Border> _navButtons = new();

    public MainWindow(string initial)
    {
        // A null or empty key falls back to "dashboard".
        _initial = string.IsNullOrEmpty(initial) ? "dashboard" : initial;
        Title = "NORRORIO Privacy";
        // На малых экранах окно НЕ запирается большими стартовыми размерами:
        // ширина/высота ограничены рабочей областью минус поля.
        var work = SystemParameters.WorkArea;
        // With a 1366 by 728 work area, Width is min(1120, max(640, 1334)) = 1120 and Height is
        // min(740, max(440, 712)) = 712; with 800 by 600 they become 768 and 584.
        Width = Math.Min(1120, Math.Max(640, work.Width - 32));
        Height = Math.Min(740, Math.Max(440, work.Height - 16));
        // The minimums are capped at the starting size, so the window is never forced larger than
        // it opens.
        MinWidth = Math.Min(720, Width);
        MinHeight = Math.Min(480, Height);
        // Тёмная палитра; тёмная полоска заголовка включается в SourceInitialized.
        Background = Theme.Bg;
        Icon = Brand.WindowIcon();
        // Явно по центру основного экрана.
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(244) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        root.Children.Add(BuildSidebar());

        var content = new Grid();
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // Без прав администратора сверху показывается баннер (кроме режима снимка).
        if (!Ops.IsAdmin() && !ShotMode)
        {
            var banner = AdminBanner();
            Grid.SetRow(banner, 0);
            content.Children.Add(banner);
        }
        Grid.SetRow(_host, 1);
        content.Children.Add(_host);
        Grid.SetColumn(content, 1);
        root.Children.Add(content);

        Content = root;

        // На узком окне (уже 1000) сайдбар сжимается до 200 вместо 244.
        SizeChanged += (_, _) =>
            root.ColumnDefinitions[0].Width = new GridLength(ActualWidth < 1000 ? 200 : 244);

        // Factories only run on the first visit; the dashboard and info pages receive Navigate so
        // they can switch sections themselves.
        _factories["dashboard"] = () => new DashboardPage(this, Navigate);
        _factories["telemetry"] = () => new TelemetryPage(this);
        _factories["data"] = () => new DiagnosticDataPage(null, null);
        _factories["apps"] = () => new AppsPage(this);
        _factories["ghost"] = () => new GhostPage(this);
        _factories["sandbox"] = () => new SandboxPage(this);
        _factories["about"] = () => new AboutPage(this);
        _factories["info"] = () => new InfoPage(this, Navigate);

        // The title bar is styled on SourceInitialized because the native window handle exists
        // from that point.
        SourceInitialized += (_, _) => Brand.ApplyDarkTitleBar(this);
        // The first navigation waits for Loaded, after the content tree is attached.
        Loaded += (_, _) => Navigate(_initial);
    }

    private FrameworkElement BuildSidebar()
    {
        var sidebar = new Border { Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 0, 1, 0) };
        var stack = new StackPanel();
        // Шапка сайдбара: фирменный блок на узорной подложке, поверх — рамка.
        var headerPanel = new Border { Background = Theme.TriPattern, Padding = new Thickness(20, 16, 20, 16) };
        // DownOnly shrinks the header art to fit the narrower 200-wide sidebar but never enlarges
        // it.
        var headerArt = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = Brand.HeaderBlock(),
        };
        headerPanel.Child = headerArt;

        var header = new Grid();
        header.Children.Add(headerPanel);
        // The frame shares the header panel's grid cell, so it is drawn on top of it.
        header.Children.Add(Theme.Frame(8, 12, Theme.Accent));
        stack.Children.Add(header);

        stack.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new Thickness(16, 0, 16, 10) });

        stack.Children.Add(NavItem("dashboard", Lang.T("Обзор"), Theme.Accent));
        stack.Children.Add(NavItem("telemetry", Lang.T("Монитор телеметрии"), Theme.Accent));
        stack.Children.Add(NavItem("data", Lang.T("Собираемые данные"), Theme.Accent));
        stack.Children.Add(NavItem("apps", Lang.T("Монитор приложений"), Theme.Accent));
        stack.Children.Add(NavItem("ghost", Lang.T("Программы-невидимки"), Theme.Accent));
        stack.Children.Add(NavItem("sandbox", Lang.T("Защищённый контейнер"), Theme.Accent));
        stack.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new Thickness(16, 10, 16, 10) });
        stack.Children.Add(NavItem("about", Lang.T("О программе"), Theme.Muted));
        stack.Children.Add(NavItem("info", Lang.T("Информация"), Theme.Warn));
        // Меню прокручивается, если не помещается по высоте.
        var navScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = stack,
        };

        var sidebarLayout = new DockPanel();
        var footBox = new Border { Padding = new Thickness(20, 12, 20, 16) };
        var footerStack = new StackPanel();
        footerStack.Children.Add(new Border { Height = 1, Background = Theme.Line, Margin = new Thickness(0, 0, 0, 12) });
        // In shot mode the footer shows the admin color and text even without admin rights.
        var statusTone = Ops.IsAdmin() || ShotMode ? Theme.Mint : Theme.Warn;
        var statusRow = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        statusRow.Children.Add(new Border
        {
            Width = 8, Height = 8, CornerRadius = new CornerRadius(4), Background = statusTone,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0),
        });
        statusRow.Children.Add(new TextBlock
        {
            Text = Lang.T(Ops.IsAdmin() || ShotMode ? "Права администратора" : "Ограниченный режим"),
            FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Muted,
            VerticalAlignment = VerticalAlignment.Center,
        });
        footerStack.Children.Add(statusRow);
        footerStack.Children.Add(new TextBlock
        {
            Text = "v" + Updater.CurrentVersion().ToString(3) + Lang.T(" · локально, без облака"),
            FontFamily = Theme.Font, FontSize = 10.5, Foreground = Theme.Dim,
            Margin = new Thickness(0, 6, 0, 0),
        });
        if (AutoNotice)
            footerStack.Children.Add(new TextBlock
            {
                Text = Lang.T("Автообновление включено. Выключить можно в «О программе»."),
                FontFamily = Theme.Font, FontSize = 10.5, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0),
            });
        footBox.Child = footerStack;
        // The footer is docked to the bottom and added before the scroll viewer, so the scroll
        // viewer, as the last child, fills the remaining height.
        DockPanel.SetDock(footBox, Dock.Bottom);
        sidebarLayout.Children.Add(footBox);
        sidebarLayout.Children.Add(navScroll);
        sidebar.Child = sidebarLayout;
        Grid.SetColumn(sidebar, 0);
        return sidebar;
    }

    private Border NavItem(string key, string label, Brush accent)
    {
        var bar = new Border { Width = 3, Background = Brushes.Transparent, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 13, 0) };
        // Метка пункта; активный выделяется цветом и жирностью в Navigate.
        var labelBlock = new TextBlock
        {
            Text = label, FontFamily = Theme.Font, FontSize = 13.5, Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(bar, Dock.Left);
        row.Children.Add(bar);
        row.Children.Add(labelBlock);
        var item = new Border
        {
            Padding = new Thickness(19, 8, 16, 8), Margin = new Thickness(8, 1, 8, 1),
            CornerRadius = new CornerRadius(8), MinHeight = 44, Focusable = true,
            Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand,
            Child = row,
        };
        // The order bar, label, accent must match the indexes Navigate casts.
        item.Tag = new object[] { bar, labelBlock, accent };
        item.MouseLeftButtonUp += (_, _) => Navigate(key);
        item.KeyDown += (_, ke) =>
        {
            // Enter and Space activate the item like a click, and the key is marked handled.
            if (ke.Key is Key.Enter or Key.Space) { Navigate(key); ke.Handled = true; }
        };
        item.GotKeyboardFocus += (_, _) =>
        {
            item.BorderBrush = Theme.Accent;
            item.BorderThickness = new Thickness(1);
        };
        item.LostKeyboardFocus += (_, _) => item.BorderThickness = new Thickness(0);
        AutomationProperties.SetName(item, label);
        // Hover changes skip the active item so its stronger background set by Navigate is not
        // overwritten.
        item.MouseEnter += (_, _) => { if (_current != key) item.Background = Theme.Alpha(Colors.White, 8); };
        item.MouseLeave += (_, _) => { if (_current != key) item.Background = Brushes.Transparent; };
        // A second NavItem with the same key replaces the earlier entry.
        _navButtons[key] = item;
        return item;
    }

    public void Navigate(string key)
    {
        // Unknown keys are ignored, leaving the current page and highlights unchanged.
        if (!_factories.ContainsKey(key)) return;
        if (!_cache.ContainsKey(key)) _cache[key] = _factories[key]();
        _host.Content = _cache[key];
        _current = key;
        // Every item is restyled on each call, so exactly one item, the one matching key, looks
        // active.
        foreach (var kvp in _navButtons)
        {
            var tag = (object[])kvp.Value.Tag;
            var bar = (Border)tag[0];
            var lbl = (TextBlock)tag[1];
            var accent = (Brush)tag[2];
            var active = kvp.Key == key;
            bar.Background = active ? accent : Brushes.Transparent;
            lbl.Foreground = active ? Theme.Ink : Theme.Muted;
            lbl.FontWeight = active ? FontWeights.Medium : FontWeights.Normal;
            kvp.Value.Background = active ? Theme.Alpha(Colors.White, 12) : Brushes.Transparent;
        }
    }

    private FrameworkElement AdminBanner()
    {
        var border = new Border { Background = Theme.Alpha(Theme.WarnColor, 26), Padding = new Thickness(20, 12, 20, 12) };
        var row = new DockPanel();
        // The button is docked right and added before the text, so the text takes the remaining
        // width and wraps.
        var btn = Theme.Btn("Перезапустить от имени администратора", "primary", Theme.Warn);
        DockPanel.SetDock(btn, Dock.Right);
        btn.Click += (_, _) => RelaunchElevated();
        row.Children.Add(btn);
        row.Children.Add(new TextBlock
        {
            Text = Lang.T("Запущено без прав администратора — отключение служб, задач и брандмауэра недоступно."),
            FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Ink,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
        });
        border.Child = row;
        return border;
    }

    private void RelaunchElevated()
    {
        // Mutex уходит ДО запуска потомка: иначе он ловил бы наш же Mutex.
        App.ReleaseInstanceLock();
        // When the elevated relaunch reports success, this instance shuts down and leaves the
        // session to the new process.
        if (Ops.RelaunchElevated()) Application.Current.Shutdown();
        else App.ReacquireInstanceLock(); // отказ UAC — возвращаем блокировку
    }

    /// <summary>
    /// These statics are read during construction, so startup code must set them before creating
    /// the window.
    /// </summary>
    internal static bool AutoNotice;      // показать в сайдбаре напоминание об авто-обновлении
    internal static bool ShotMode;        // режим снимка: без баннера прав администратора
    internal static string ShotQuery = ""; // --shot: предвыбрать текст в поиске
    internal static string ShotOption = ""; // --shot: дополнительная опция раздела
    // --shot: размер снимка окна
    internal static double ShotWidth = 1120, ShotHeight = 740;
}
