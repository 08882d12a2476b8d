/*
 * Five-step installer wizard in one window: welcome, feature list, folder and options, progress,
 * then result. Show(step) puts the page built by a Step method into _host and rebuilds the footer,
 * whose button actions call Show again. The folder and the three checkbox choices live in fields,
 * so going back and forward keeps them. The Install button validates and normalizes the folder;
 * step 3 then runs Installer.Install on a worker thread that reports through SetProgress. The
 * outcome reaches step 4 through _installError, and Finish may launch the installed program before
 * closing.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WF = System.Windows.Forms;

namespace JalsaNex;

/// <summary>
/// Проводник установки: приветствие → что делает → где и как ставить → установка.
/// </summary>
internal class SetupWindow : Window
{
    /// <summary>
    /// Holds the current page; Show replaces its content on every step.
    /// </summary>
    readonly ContentControl _host = new();
    readonly StackPanel _footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };

    /// <summary>
    /// Default folder under Program Files; typing, browsing and ValidateDir's normalized form all
    /// overwrite it.
    /// </summary>
    string _installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NORRORIO Privacy");
    bool _desktopShortcut = true;
    bool _autostart = false;
    bool _launchAfter = true;
    /// <summary>
    /// Index 0 to 4 of the visible page; the Closing handler refuses to close while it is 3.
    /// </summary>
    int _step;
    /// <summary>
    /// Set only when the options page is built and null before that, which is why ValidateDir
    /// checks it.
    /// </summary>
    TextBlock? _pathErr;

    /// <summary>
    /// PathGuard.Validate returns an error text or null. On null the path is made absolute and
    /// trailing backslashes are dropped unless it is a bare root: "C:\Apps\X\" becomes "C:\Apps\X",
    /// while "C:\" stays. If GetFullPath throws, the trimmed text is kept. On an error the message
    /// is shown under the box, and false keeps the wizard on step 2.
    /// </summary>
    bool ValidateDir()
    {
        string? err = PathGuard.Validate(_installDir, SetupInfo.ExeName);
        if (err == null)
        {
            string raw = _installDir.Trim();
            try
            {
                // C:\ и UNC-корень обязаны хранить завершающий разделитель.
                string full = Path.GetFullPath(raw);
                string root = Path.GetPathRoot(full) ?? "";
                if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase))
                    full = full.TrimEnd('\\');
                _installDir = full;
            }
            catch { _installDir = raw; }
            return true;
        }
        if (_pathErr != null)
        {
            _pathErr.Text = err;
            _pathErr.Visibility = Visibility.Visible;
        }
        return false;
    }

    public SetupWindow()
    {
        Title = "Установка NORRORIO Privacy"; Icon = Brand.WindowIcon(); Width = 660; Height = 500;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Bg;

        var root = new Grid();
        // Row 0 takes all remaining height for the page, and row 1 sizes itself to the footer.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _host.SetValue(Grid.RowProperty, 0);
        root.Children.Add(_host);
        var footerBar = new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(24, 14, 24, 14)
        };
        footerBar.Child = _footer;
        footerBar.SetValue(Grid.RowProperty, 1);
        root.Children.Add(footerBar);
        Content = root;

        SourceInitialized += (_, _) => Brand.ApplyDarkTitleBar(this);
        Closing += (_, e) => e.Cancel = _step == 3; // пока идёт установка, окно не закрывается
        // Starts on the welcome page; this also sets _step, which the Closing handler reads.
        Show(0);
    }

    void Show(int step)
    {
        // _step is set before the page is built, so the close guard is already active when step 3
        // starts the install.
        _step = step;
        switch (step)
        {
            case 0:
                _host.Content = StepWelcome();
                SetFooter(new FooterButton("Далее", true, () => Show(1)));
                break;
            case 1:
                _host.Content = StepInfo();
                SetFooter(new FooterButton("Назад", false, () => Show(0)), new FooterButton("Далее", true, () => Show(2)));
                break;
            case 2:
                _host.Content = StepOptions();
                // Install moves on only when ValidateDir passes; otherwise the error stays visible
                // on this page.
                SetFooter(new FooterButton("Назад", false, () => Show(1)), new FooterButton("Установить", true, () => { if (ValidateDir()) Show(3); }));
                break;
            case 3:
                _host.Content = StepProgress();
                // No buttons are shown during installation, so there is no way back or out until
                // Show(4).
                _footer.Children.Clear();
                // Started after StepProgress has created _barFill and _status, so the worker's
                // first progress report has controls to update.
                StartInstall();
                break;
            case 4:
                _host.Content = StepFinish();
                SetFooter(new FooterButton("Готово", true, Finish));
                break;
        }
    }

    /// <summary>
    /// Replaces every footer button. The buttons are right-aligned and added in argument order, so
    /// Back sits to the left of Next. Primary buttons get the "primary" style and the rest "ghost".
    /// </summary>
    void SetFooter(params FooterButton[] buttons)
    {
        _footer.Children.Clear();
        foreach (var b in buttons)
        {
            var bu = Theme.Btn(b.Label, b.Primary ? "primary" : "ghost");
            bu.Margin = new Thickness(10, 0, 0, 0);
            bu.MinWidth = 120;
            // The handler captures b, so each button runs its own action.
            bu.Click += (_, _) => b.Act();
            _footer.Children.Add(bu);
        }
    }

    /// <summary>
    /// Shared page header: brand block, title and wrapping subtitle. It returns a StackPanel, which
    /// callers cast back so they can append their own rows.
    /// </summary>
    FrameworkElement Hero(string title, string sub)
    {
        var panel = new StackPanel { Margin = new Thickness(36, 34, 36, 10) };
        panel.Children.Add(Brand.HeaderBlock());
        panel.Children.Add(new TextBlock { Text = title, FontFamily = Theme.Font, FontSize = 24, FontWeight = FontWeights.ExtraBold, Foreground = Theme.Ink, Margin = new Thickness(0, 22, 0, 6) });
        panel.Children.Add(new TextBlock { Text = sub, FontFamily = Theme.Font, FontSize = 13.5, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, LineHeight = 20 });
        return panel;
    }

    FrameworkElement StepWelcome()
    {
        var grid = new Grid();
        // The pattern border, the text panel and the frame share one grid cell; the frame is added
        // last and so is drawn on top.
        var bg = new Border { Background = Theme.TriPattern };
        grid.Children.Add(bg);
        var panel = new StackPanel { Margin = new Thickness(36, 40, 36, 10), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Brand.Mark(30, Theme.Ink));
        panel.Children.Add(new TextBlock { Text = "NORRORIO Privacy", FontFamily = Theme.Font, FontSize = 30, FontWeight = FontWeights.Bold, Foreground = Theme.Ink, Margin = new Thickness(0, 22, 0, 4) });
        panel.Children.Add(new TextBlock { Text = "Контроль телеметрии и приватности · Example Labs", FontFamily = Theme.Font, FontSize = 14, Foreground = Theme.Mint, Margin = new Thickness(0, 0, 0, 18) });
        panel.Children.Add(new TextBlock { Text = "Установка за несколько шагов.", FontFamily = Theme.Font, FontSize = 13.5, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left, LineHeight = 21 });
        panel.Children.Add(new TextBlock { Text = "Версия " + SetupInfo.Version, FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Dim, Margin = new Thickness(0, 20, 0, 0) });
        grid.Children.Add(panel);
        grid.Children.Add(Theme.Frame(12, 24, Theme.Accent));
        return grid;
    }

    FrameworkElement StepInfo()
    {
        var panel = (StackPanel)Hero("Что делает программа", "Три модуля, все операции обратимы, работа только локально.");
        string[] feats =
        {
            "Монитор телеметрии — отключает сбор данных Windows, Intel и Office.",
            "Программы-невидимки — находит и удаляет скрытые установки.",
            "Защищённый контейнер — закрывает программе сеть, камеру, микрофон и геолокацию."
        };
        foreach (string f in feats)
        {
            var line = new DockPanel { Margin = new Thickness(0, 9, 0, 0) };
            var dot = new Border { Width = 7, Height = 7, CornerRadius = new CornerRadius(4), Background = Theme.Mint, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 12, 0) };
            DockPanel.SetDock(dot, Dock.Left);
            line.Children.Add(dot);
            line.Children.Add(new TextBlock { Text = f, FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap, LineHeight = 19 });
            panel.Children.Add(line);
        }
        panel.Children.Add(new TextBlock { Text = "Нужны права администратора.", FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 0) });
        return panel;
    }

    FrameworkElement StepOptions()
    {
        var panel = (StackPanel)Hero("Папка установки", "Куда установить NORRORIO Privacy.");
        var row = new DockPanel { Margin = new Thickness(0, 6, 0, 18) };
        var browse = Theme.Btn("Обзор…", "ghost");
        browse.Margin = new Thickness(10, 0, 0, 0);
        DockPanel.SetDock(browse, Dock.Right);
        var box = new TextBox
        {
            Text = _installDir, FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Ink,
            Background = Theme.Bg2, BorderBrush = Theme.LineStrong, BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 9, 12, 9), CaretBrush = Theme.Ink,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        // Every edit stores the raw text and hides any earlier error; normalization waits for
        // ValidateDir.
        box.TextChanged += (_, _) =>
        {
            _installDir = box.Text;
            if (_pathErr != null) _pathErr.Visibility = Visibility.Collapsed;
        };
        browse.Click += (_, _) =>
        {
            var dlg = new WF.FolderBrowserDialog { Description = "Выберите папку установки", SelectedPath = _installDir };
            if (dlg.ShowDialog() == WF.DialogResult.OK)
            {
                // The product folder is appended to the chosen folder, so picking D:\Tools gives
                // D:\Tools\NORRORIO Privacy. Setting box.Text then fires TextChanged with the same
                // value.
                _installDir = Path.Combine(dlg.SelectedPath, "NORRORIO Privacy");
                box.Text = _installDir;
            }
        };
        browse.Height = 38;
        // Browse is docked right and added before the box, so the box fills the remaining width.
        row.Children.Add(browse);
        row.Children.Add(box);
        panel.Children.Add(row);
        // A new error line is created on each visit to this page; the negative top margin pulls it
        // up under the path row.
        _pathErr = new TextBlock
        {
            FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Danger,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -12, 0, 14), Visibility = Visibility.Collapsed
        };
        panel.Children.Add(_pathErr);
        // Each checkbox starts from the current field value, so returning from step 1 keeps
        // earlier choices.
        panel.Children.Add(Check("Создать ярлык на рабочем столе", _desktopShortcut, v => _desktopShortcut = v));
        panel.Children.Add(Check("Запускать при входе в систему (рекомендуется)", _autostart, v => _autostart = v));
        panel.Children.Add(Check("Запустить NORRORIO Privacy после установки", _launchAfter, v => _launchAfter = v));
        return panel;
    }

    /// <summary>
    /// The initial state is set before the handlers are attached, so only a user toggle reaches
    /// onChange.
    /// </summary>
    FrameworkElement Check(string label, bool init, Action<bool> onChange)
    {
        var cb = new CheckBox { IsChecked = init, VerticalAlignment = VerticalAlignment.Center };
        cb.Content = new TextBlock { Text = label, FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Ink, Margin = new Thickness(6, 0, 0, 0) };
        cb.Foreground = Theme.Ink;
        cb.Margin = new Thickness(0, 4, 0, 4);
        cb.Checked += (_, _) => onChange(true);
        cb.Unchecked += (_, _) => onChange(false);
        return cb;
    }

    FrameworkElement StepProgress()
    {
        var panel = (StackPanel)Hero("Установка", "Копируем файлы и настраиваем систему…");
        var bar = new Border
        {
            Height = 8, Background = Theme.Bg3, CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 14, 0, 12)
        };
        // The fill starts at zero width and is widened by SetProgress.
        _barFill = new Border { Height = 8, Width = 0, Background = Theme.Mint, CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left };
        bar.Child = _barFill;
        panel.Children.Add(bar);
        _status = new TextBlock { Text = "Подготовка…", FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted };
        panel.Children.Add(_status);
        return panel;
    }

    /// <summary>
    /// Assigned in StepProgress and null! until that page is built.
    /// </summary>
    Border _barFill = null!;
    TextBlock _status = null!;

    /// <summary>
    /// Called from the install worker, so it switches to the UI thread with Dispatcher.Invoke. The
    /// fraction is clamped to 0 to 1 and scaled to 580 px: 0.25 gives 145, and 1.3 gives 580. A
    /// null text keeps the current status line.
    /// </summary>
    void SetProgress(double pct, string? text)
    {
        Dispatcher.Invoke(() =>
        {
            if (_barFill != null)
                _barFill.Width = Math.Max(0, Math.Min(1, pct)) * 580;
            if (_status != null && text != null) _status.Text = text;
        });
    }

    void StartInstall()
    {
        // The worker reads the option fields and returns null on success or the exception message.
        // Its lambda catches every exception, so reading t.Result below gets one of those two
        // values.
        _ = Task.Run(() =>
        {
            try
            {
                Installer.Install(_installDir, _desktopShortcut, _autostart, SetProgress);
                return null;
            }
            catch (Exception e) { return e.Message; }
        }).ContinueWith(t =>
        {
            // On the UI thread the result is stored before Show(4), so StepFinish can read it;
            // leaving step 3 also lets the window close again.
            Dispatcher.Invoke(() => { _installError = t.Result; Show(4); });
        });
    }

    string? _installError;

    FrameworkElement StepFinish()
    {
        // A null or empty message counts as success.
        bool ok = string.IsNullOrEmpty(_installError);
        var panel = (StackPanel)Hero(ok ? "Установка завершена" : "Установка прервана",
            ok ? "NORRORIO Privacy установлена и готова к работе."
               : "Во время установки возникла ошибка.");
        if (!ok)
        {
            panel.Children.Add(new TextBlock { Text = _installError!, FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Danger, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        }
        else
        {
            panel.Children.Add(new TextBlock { Text = "Ярлык — в меню «Пуск».", FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        }
        return panel;
    }

    void Finish()
    {
        // Launches only after a successful install with the option ticked; a failed launch is
        // ignored, and the window closes either way.
        if (string.IsNullOrEmpty(_installError) && _launchAfter)
        {
            try { Process.Start(new ProcessStartInfo(Path.Combine(_installDir, SetupInfo.ExeName)) { UseShellExecute = true }); }
            catch { }
        }
        Close();
    }

    /// <summary>
    /// Plain holder for a button's caption, style flag and action; SetFooter turns it into a real
    /// button.
    /// </summary>
    class FooterButton
    {
        public string Label;
        public bool Primary;
        public Action Act;
        public FooterButton(string label, bool primary, Action act) { Label = label; Primary = primary; Act = act; }
    }
}
