/*
 * Builds the isolation page as one scrollable column: a guide card that matches situations to
 * modes, then one card each for Windows Sandbox, AppContainer and persistent blocking. The first
 * two mode cards gather options and an exe chosen through the shared PickExe dialog. They hand
 * these to WinSandbox or AppContainerLaunch through Async.Run and show the returned message or
 * error in a dialog. The persistent card holds the shared _list panel. Refresh rebuilds _list from
 * Sandbox.List when the page loads, and after each release attempt. The add-app flow receives
 * Refresh as a callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;

namespace JalsaNex;

/// <summary>
/// «Защищённый контейнер» — де-факто изолированный режим.
///
/// Сначала объясняем, КАКУЮ программу выбирать. Во всех трёх режимах это
/// один и тот же обычный exe — никакой особой утилиты запускать не нужно.
///
/// Потом три режима, отличающиеся уровнем изоляции:
/// 1. Windows Sandbox — отдельная виртуальная машина, всё обнуляется. Максимум.
/// 2. AppContainer — процесс лишён привилегий, сеть по желанию. Быстро, без VM.
/// 3. Постоянная блокировка — долгая/невидимая программа: сеть и сенсоры
///    закрыты, пока программу не выпустят.
/// </summary>
internal class SandboxPage : Grid
{
    /// <summary>
    /// Owner window passed to the file-open dialog and to every Dialogs call made from this page.
    /// </summary>
    readonly Window _owner;
    /// <summary>
    /// Created once and reused: the persistent card embeds it at construction, and Refresh only
    /// clears and refills its children, so the card itself never needs rebuilding.
    /// </summary>
    readonly StackPanel _list = new();

    public SandboxPage(Window owner)
    {
        _owner = owner;
        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(UI.PageTitle("Защищённый контейнер"));
        p.Children.Add(UI.PageSub("Изоляция сомнительных программ."));

        p.Children.Add(BuildGuideCard());
        p.Children.Add(BuildWinSandboxCard());
        p.Children.Add(BuildAppContainerCard());
        p.Children.Add(BuildPersistentCard());

        Children.Add(UI.Scroll(p));
        // Refresh is deferred to Loaded rather than called in the constructor, so the list is
        // filled once the page is in the visual tree; since Loaded can fire again when the page is
        // re-attached, the list reloads each time the page is shown.
        Loaded += (_, _) => Refresh();
    }

    // ---------- 0. как выбрать программу ----------

    FrameworkElement BuildGuideCard()
    {
        var s = new StackPanel();
        s.Children.Add(new TextBlock
        {
            Text = Lang.T("КАК ВЫБРАТЬ РЕЖИМ"),
            FontFamily = Theme.Font, FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Theme.Dim, Margin = new Thickness(0, 0, 0, 8),
        });
        s.Children.Add(new TextBlock
        {
            Text = Lang.T("Во всех режимах выбирается обычный exe-файл."),
            FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), LineHeight = 18,
        });
        // Each row is a pair, situation first and recommended mode second; both halves are
        // translated separately and then joined with a dash inside one TextBlock.
        string[][] rows =
        [
            ["Скачали установщик и не доверяете ему", "Windows Sandbox."],
            ["Разово запустить программу без доступа к сети, камере и чужим файлам", "AppContainer."],
            ["Программа нужна постоянно, но пусть работает молча", "Постоянная блокировка."],
            ["Подозрительная программа уже установлена скрытно", "Раздел "
                + "«Программы-невидимки».",],
        ];
        foreach (var r in rows)
        {
            // The bullet is docked left and the text fills the rest, so wrapped lines stay
            // indented past the bullet; its top margin of 6 centres the 6-high dot on the first
            // text line, whose LineHeight is 18.
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var bullet = new Border
            {
                Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
                Background = Theme.Accent, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 6, 10, 0),
            };
            DockPanel.SetDock(bullet, Dock.Left);
            line.Children.Add(bullet);
            var t = new TextBlock
            {
                FontFamily = Theme.Font, FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap, LineHeight = 18,
            };
            t.Inlines.Add(new Run(Lang.T(r[0]) + " — ") { Foreground = Theme.Ink, FontWeight = FontWeights.Medium });
            t.Inlines.Add(new Run(Lang.T(r[1])) { Foreground = Theme.Muted });
            line.Children.Add(t);
            s.Children.Add(line);
        }
        return new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 16, 20, 14),
            Margin = new Thickness(0, 0, 0, 14), Child = s,
        };
    }

    // ---------- общая оболочка режима ----------

    Border ModeShell(string title, string badge, Brush accent, string desc, out StackPanel body)
    {
        // Shared frame for the three mode cards: a header with the accent bar, title and badge,
        // then the wrapped description, then an empty body handed back through the out parameter
        // for the caller to fill. The description and body are inset by 15, which is the 3-wide
        // bar plus its 12 right margin, so they line up under the title text.
        var s = new StackPanel();

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(new Border
        {
            Width = 3, Height = 18, Background = accent, CornerRadius = new CornerRadius(2),
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        head.Children.Add(new TextBlock
        {
            Text = Lang.T(title), FontFamily = Theme.Font, FontSize = 16, FontWeight = FontWeights.Bold,
            Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center,
        });
        // The badge text goes to UI.Pill as given, while title and desc are translated here
        // through Lang.T.
        var pill = UI.Pill(badge, accent, null);
        pill.Margin = new Thickness(10, 0, 0, 0);
        pill.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(pill);
        s.Children.Add(head);

        s.Children.Add(new TextBlock
        {
            Text = Lang.T(desc), FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(15, 0, 0, 12),
            LineHeight = 18,
        });

        body = new StackPanel { Margin = new Thickness(15, 0, 0, 0) };
        s.Children.Add(body);

        return new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(20, 16, 20, 18),
            Margin = new Thickness(0, 0, 0, 14), Child = s,
        };
    }

    CheckBox NetCheck(string label)
    {
        // Used for every option checkbox on the page, not only the network ones; each starts
        // unchecked, so network access and whole-folder mapping stay off until the user ticks
        // them.
        return new CheckBox
        {
            IsChecked = false,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Ink,
            Margin = new Thickness(0, 0, 0, 12),
            Content = new TextBlock
            {
                Text = Lang.T(label), FontFamily = Theme.Font, FontSize = 12.5,
                Foreground = Theme.Muted, Margin = new Thickness(6, 0, 0, 0),
            },
        };
    }

    // ---------- 1. Windows Sandbox ----------

    FrameworkElement BuildWinSandboxCard()
    {
        var card = ModeShell(
            "Windows Sandbox", "максимальная изоляция", Theme.Accent,
            "Одноразовая виртуальная машина: при закрытии всё исчезает.",
            out var body);

        // Home editions stop here with an explanation, and neither the install check nor the
        // launch controls are built; Platform.ProductName is shown so the user sees which edition
        // was detected.
        if (Platform.IsHome)
        {
            body.Children.Add(new TextBlock
            {
                Text = Lang.T("Недоступно в вашей редакции Windows (") + Platform.ProductName
                    + Lang.T("). Windows Sandbox есть только в редакциях Pro, Enterprise и Education. ")
                    + Lang.T("Для изоляции на этой машине используйте AppContainer или постоянную блокировку — они работают в любой редакции."),
                FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap,
            });
            return card;
        }

        // When the component is not enabled, the card gets only the enable button and returns, so
        // the launch controls cannot appear on this instance of the page even after enabling
        // succeeds.
        if (!WinSandbox.Installed())
        {
            body.Children.Add(new TextBlock
            {
                Text = Lang.T("Компонент Windows Sandbox не включён."), FontFamily = Theme.Font, FontSize = 12,
                Foreground = Theme.Warn, Margin = new Thickness(0, 0, 0, 8),
            });
            var b = Theme.Btn("Включить Windows Sandbox", "ghost", Theme.Accent);
            b.HorizontalAlignment = HorizontalAlignment.Left;
            b.Click += (_, _) => Async.Run(
                WinSandbox.EnableFeature,
                this,
                msg => Dialogs.Info(_owner, "Windows Sandbox", msg),
                err => Dialogs.Info(_owner, "Windows Sandbox", "Не удалось: " + err));
            body.Children.Add(b);
            return card;
        }

        var net = NetCheck("Разрешить сеть внутри песочницы (по умолчанию отрезана)");
        body.Children.Add(net);

        // По умолчанию песочнице монтируется ТОЛЬКО сам выбранный файл.
        // Многим программам без соседних файлов нечего делать — у них может не
        // оказаться нужных библиотек, рядом с установщиком может лежать скачанный
        // дистрибутив и т. п. Галочка открывает папку целиком — это НЕ
        // безопасный шаг по умолчанию, поэтому он сопровождается подтверждением.
        var whole = NetCheck(
            "Программа состоит из нескольких файлов — открыть песочнице всю её папку");
        body.Children.Add(whole);
        // The negative top margin of -6 takes back half of the checkbox's 12 bottom margin, so the
        // hint sits tight under the option it explains.
        var hint = new TextBlock
        {
            Text = Lang.T("Без этой галочки внутрь попадает только выбранный файл. С ней песочница получит на чтение всю папку, где он лежит, — включая соседние файлы."),
            FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Dim,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, -6, 0, 12),
        };
        body.Children.Add(hint);

        var b2 = Theme.Btn("Выбрать приложение и запустить", "primary", Theme.Accent);
        b2.HorizontalAlignment = HorizontalAlignment.Left;
        b2.Click += (_, _) =>
        {
            var exe = PickExe();
            if (exe is null) return;
            // Checkbox states are read at click time, after the file dialog has closed; comparing
            // with true turns an indeterminate null into false.
            bool allowNet = net.IsChecked == true;
            bool mapWhole = whole.IsChecked == true;
            // Whole-folder mapping requires a second confirmation naming the exact directory from
            // GetDirectoryName(exe); declining cancels the launch entirely rather than falling
            // back to single-file mapping.
            if (mapWhole && !Dialogs.Confirm(_owner, "Открыть песочнице всю папку?",
                    Lang.T("Песочница получит на чтение всё содержимое папки:") + "\n" + System.IO.Path.GetDirectoryName(exe) + "\n\n" + Lang.T("Если в ней лежат ваши файлы, они будут видны запускаемой программе. При включённой сети она сможет их отправить наружу."), "Открыть папку"))
                return;
            // exe, allowNet and mapWhole are plain locals captured by the lambda, so the work
            // passed to Async.Run does not touch the checkboxes.
            Async.Run(() => WinSandbox.RunExe(exe, allowNet, mapWhole),
                this,
                msg => Dialogs.Info(_owner, "Windows Sandbox", msg),
                err => Dialogs.Info(_owner, "Windows Sandbox", "Не удалось: " + err));
        };
        body.Children.Add(b2);
        return card;
    }

    // ---------- 2. AppContainer ----------

    FrameworkElement BuildAppContainerCard()
    {
        var card = ModeShell(
            "AppContainer", "изоляция ядра · без VM", Theme.Accent,
            "Без камеры, микрофона, геолокации и чужих папок. Часть браузеров может не запуститься.",
            out var body);

        var net = NetCheck("Разрешить доступ в сеть");
        body.Children.Add(net);

        var b = Theme.Btn("Выбрать приложение и запустить", "primary", Theme.Accent);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.Click += (_, _) =>
        {
            var exe = PickExe();
            if (exe is null) return;
            bool allowNet = net.IsChecked == true;
            // As in the sandbox card, the path and network flag are captured as locals before the
            // call, and only success or failure text is reported back in a dialog.
            Async.Run(() => AppContainerLaunch.Launch(exe, allowNet),
                this,
                msg => Dialogs.Info(_owner, "AppContainer", msg),
                err => Dialogs.Info(_owner, "AppContainer", "Не удалось: " + err));
        };
        body.Children.Add(b);
        return card;
    }

    // ---------- 3. Постоянная блокировка ----------

    FrameworkElement BuildPersistentCard()
    {
        var card = ModeShell(
            "Постоянная блокировка", "брандмауэр + сенсоры", Theme.Accent,
            "Сеть, камера, микрофон и геолокация закрыты до «Выпустить». Файлы не изолируются.",
            out var body);

        var b = Theme.Btn("Добавить приложение…", "primary");
        b.HorizontalAlignment = HorizontalAlignment.Left;
        // The bottom margin of 14 separates the add button from the list of contained apps placed
        // directly below it.
        b.Margin = new Thickness(0, 0, 0, 14);
        b.Click += (_, _) => AddApp();
        body.Children.Add(b);

        body.Children.Add(_list);
        return card;
    }

    string? PickExe()
    {
        // The filter only limits what the dialog lists to *.exe; the chosen file itself is not
        // checked.
        var dlg = new OpenFileDialog
        {
            Title = Lang.T("Выберите исполняемый файл приложения"),
            Filter = Lang.T("Приложения (*.exe)|*.exe"),
        };
        // Returns the full path only when ShowDialog returns true; cancelling or closing yields
        // null, which every caller treats as "do nothing".
        return dlg.ShowDialog(_owner) == true ? dlg.FileName : null;
    }

    void AddApp()
    {
        var exe = PickExe();
        if (exe is null) return;

        // Refresh is passed to ContainFlow instead of being called here, so the list updates only
        // if that flow invokes the callback.
        ContainFlow.Run(this, _owner, exe, Refresh);
    }

    void Refresh()
    {
        // The loading placeholder replaces old rows at once; both callbacks clear it again before
        // adding their own content, so exactly one of the empty message, the rows or the error
        // text remains.
        _list.Children.Clear();
        _list.Children.Add(new TextBlock
        {
            Text = Lang.T("Загрузка…"), FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Dim,
        });
        Async.Run(Sandbox.List,
            this,
            apps =>
            {
                _list.Children.Clear();
                // An empty list gets its own hint instead of an empty section, and returns before
                // UI.Section is built.
                if (apps.Count == 0)
                {
                    _list.Children.Add(new TextBlock
                    {
                        Text = Lang.T("Контейнер пуст. Добавьте приложение, чтобы изолировать его."),
                        FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Dim,
                    });
                    return;
                }
                // Each ContainedApp becomes one row card, and the rows are collected into a list
                // for UI.Section.
                _list.Children.Add(UI.Section(apps.Select(a => Row(a)).ToList()));
            },
            err =>
            {
                _list.Children.Clear();
                _list.Children.Add(new TextBlock
                {
                    Text = Lang.T("Не удалось загрузить список: ") + err, FontFamily = Theme.Font,
                    FontSize = 13, Foreground = Theme.Danger, TextWrapping = TextWrapping.Wrap,
                });
            });
    }

    FrameworkElement Row(ContainedApp a)
    {
        // Two columns: a star column for name, path and status pills, and an auto column for the
        // buttons, so a long path is trimmed with an ellipsis instead of pushing the buttons out
        // of view.
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(new TextBlock
        {
            Text = a.Name, FontFamily = Theme.Font, FontSize = 14.5, FontWeight = FontWeights.Bold,
            Foreground = Theme.Ink,
        });
        left.Children.Add(new TextBlock
        {
            Text = a.ExePath, FontFamily = Theme.Font, FontSize = 11, Foreground = Theme.Dim,
            Margin = new Thickness(0, 2, 0, 6), TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var badges = new StackPanel { Orientation = Orientation.Horizontal };
        // A missing file adds a danger pill first; the network and sensor pills are always
        // present, green when blocked and warning-coloured when open, so each row shows two or
        // three pills.
        if (a.Missing) badges.Children.Add(WrapPill(UI.Pill("файл не найден", Theme.Danger, null)));
        badges.Children.Add(WrapPill(a.NetworkBlocked
            ? UI.Pill("сеть заблокирована", Theme.Mint, null)
            : UI.Pill("сеть открыта", Theme.Warn, null)));
        badges.Children.Add(WrapPill(a.SensorsBlocked
            ? UI.Pill("камера/микрофон/гео отозваны", Theme.Mint, null)
            : UI.Pill("сенсоры доступны", Theme.Warn, null)));
        left.Children.Add(badges);
        if (a.Missing)
            left.Children.Add(new TextBlock
            {
                Text = Lang.T("Приложение удалено или перемещено. Ограничения (брандмауэр, сенсоры) всё ещё действуют — нажмите «Выпустить», чтобы снять их."),
                FontFamily = Theme.Font, FontSize = 11, Foreground = Theme.Warn,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            });
        Grid.SetColumn(left, 0);
        g.Children.Add(left);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // No launch button for a missing file, because there is nothing to start; Release stays
        // available so the leftover firewall and sensor restrictions can still be removed.
        if (!a.Missing)
        {
            var launch = Theme.Btn("Запустить", "ghost");
            launch.Margin = new Thickness(0, 0, 8, 0);
            // A dialog appears only for a non-empty message, so a launch that returns null or an
            // empty string shows no popup.
            launch.Click += (_, _) => Async.Run(() => Sandbox.Launch(a.ExePath),
                this,
                msg => { if (!string.IsNullOrEmpty(msg)) Dialogs.Info(_owner, "Запуск в контейнере", msg); },
                err => Dialogs.Info(_owner, "Запуск в контейнере", Lang.T("Не удалось запустить: ") + err));
            actions.Children.Add(launch);
        }
        var remove = Theme.Btn("Выпустить", "ghost");
        // The list is refreshed after both success and failure, so the row reflects whatever state
        // remains after a failed release; on failure the error dialog is shown before the refresh.
        remove.Click += (_, _) => Async.Run(() => Sandbox.Release(a.ExePath),
            this,
            msg => Refresh(),
            err =>
            {
                Dialogs.Info(_owner, "Контейнер", Lang.T("Не удалось выпустить: ") + err);
                Refresh();
            });
        actions.Children.Add(remove);
        Grid.SetColumn(actions, 1);
        g.Children.Add(actions);

        return new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14),
            Margin = new Thickness(0, 0, 0, 8), Child = g,
        };
    }

    FrameworkElement WrapPill(Border p)
    {
        // Sets the 8-unit gap to the next pill and returns the same Border, so the call can sit
        // inline inside Children.Add.
        p.Margin = new Thickness(0, 0, 8, 0);
        return p;
    }
}
