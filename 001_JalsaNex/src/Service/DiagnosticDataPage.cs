/*
 * A WPF page with three sources: Windows diagnostic events, local Windows error reports, and
 * requests made by a browser the app launches. Read events appear as a clickable list, with a
 * field grid for the selected one. Windows sources run through Async.Run using one of two reader
 * delegates. Browser messages arrive from BrowserCapture and are parsed by BrowserRequestLog,
 * whose Snapshot the page displays directly. Everything on screen hangs off _snapshot, _selected
 * and _log. Forget clears all three, stops the capture, closes the mini window and bumps
 * _generation so late results are dropped; it runs on source change, Clear, timer expiry, unload,
 * and before every read or capture. ShowEvents rebuilds the main list and the mini-window list
 * together, then ShowDetails, which hides values unless the reveal box is ticked.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalsaNex;

/// <summary>
/// «Собираемые данные»: уже записанные события Windows (диагностический журнал, локальные отчёты
/// об ошибках) и запросы, которые готовит браузер. Прочитанное живёт только на экране: очищается
/// кнопкой, через 5 минут после чтения и при выходе из раздела.
/// </summary>
internal class DiagnosticDataPage : Grid
{
    /// <summary>
    /// Both are Windows readers; Read picks one by _source each time it is clicked.
    /// </summary>
    readonly Func<DiagnosticSnapshot> _transcript, _reports;
    /// <summary>
    /// Changed only in Pick. ShowEvents and ShowDetails branch on it.
    /// </summary>
    DiagnosticSource _source;
    readonly WrapPanel _chips = new() { Margin = new Thickness(0, 0, 0, 8) };
    readonly TextBlock _about = Theme.T("", 12.5, Theme.Muted);
    readonly TextBlock _status = Theme.T("", 13, Theme.Muted);
    readonly WrapPanel _windowsBar, _browserBar;
    readonly StackPanel _events = new(), _details = new();
    readonly ScrollViewer _eventsScroll;
    readonly Border _eventsCard, _detailsCard;
    readonly CheckBox _reveal;
    /// <summary>
    /// Started only after a successful read. Forget stops it, so each new read restarts the
    /// 5-minute window.
    /// </summary>
    readonly DispatcherTimer _expiry = new() { Interval = TimeSpan.FromMinutes(5) };
    DiagnosticSnapshot? _snapshot;   // то, что сейчас на экране
    DiagnosticEvent? _selected;
    /// <summary>
    /// Read captures this value after its own Forget. Any later Forget makes the captured copy
    /// stale, and the result is then discarded.
    /// </summary>
    int _generation;                 // чтение, начатое до очистки, на экран не попадает
    /// <summary>
    /// Non-null only while a capture is current. Callbacks compare it with their own local capture
    /// to ignore finished sessions.
    /// </summary>
    BrowserCapture? _capture;
    /// <summary>
    /// The parser for the current capture. Its Snapshot becomes _snapshot, and message handlers
    /// compare it with their local log.
    /// </summary>
    BrowserRequestLog? _log;
    /// <summary>
    /// Both are null while the mini window is closed; its Closed handler resets them.
    /// </summary>
    Window? _mini;
    StackPanel? _miniList;
    /// <summary>
    /// True while a redraw is queued, so a burst of messages yields one ShowEvents call.
    /// </summary>
    bool _renderQueued;

    /// <summary>
    /// Chooses between the inline Russian and English texts by Lang.En, for strings that Lang.T
    /// does not translate.
    /// </summary>
    static string T(string ru, string en) => Lang.En ? en : ru;

    // Аргументы — источники Windows; null — настоящие читатели журнала и отчётов.
    public DiagnosticDataPage(Func<DiagnosticSnapshot>? transcript, Func<DiagnosticSnapshot>? reports)
    {
        // A null argument selects the real reader. A non-null one replaces that source, for
        // example with a fixed snapshot.
        _transcript = transcript ?? WindowsDiagnosticData.Read;
        _reports = reports ?? WindowsErrorReports.Read;
        _eventsScroll = UI.Scroll(_events);
        // The height cap makes the event list scroll inside its card, while the outer page scroll
        // handles the rest.
        _eventsScroll.MaxHeight = 380;
        var p = new StackPanel { Margin = new Thickness(16) };
        p.Children.Add(UI.PageTitle("Собираемые данные"));
        p.Children.Add(UI.PageSub("Поля уже сохранённых записей Windows для текущей учётной записи. Выберите источник. Содержимое произвольных запросов других приложений здесь не видно."));
        p.Children.Add(_chips);
        _about.Margin = new Thickness(0, 0, 0, 14);
        _about.LineHeight = 18;
        p.Children.Add(_about);

        var read = Theme.Btn("Прочитать события", "primary");
        read.Click += (_, _) => Read(read);
        var clear = Theme.Btn("Очистить экран", "ghost");
        // Clearing only forgets what is shown. Nothing is written to the Windows logs.
        clear.Click += (_, _) => { Forget(); _status.Text = Lang.T("Экран очищен. Журнал Windows не изменён."); };
        var settings = Theme.Btn("Настройки диагностики Windows", "ghost");
        settings.Click += (_, _) => OpenSettings();
        // The bar is kept in a field so Pick can show either the Windows buttons or the browser
        // buttons, never both.
        p.Children.Add(_windowsBar = Bar(read, clear, settings));

        var start = Theme.Btn(T("Открыть браузер и записывать", "Open browser and record"), "primary");
        start.Click += (_, _) => StartCapture();
        var newest = Theme.Btn("К новым", "ghost");
        // The browser list is shown newest first, so scrolling to the top reaches the latest
        // requests.
        newest.Click += (_, _) => _eventsScroll.ScrollToTop();
        var mini = Theme.Btn("Мини-окно", "ghost");
        mini.Click += (_, _) => ShowMini();
        var stop = Theme.Btn("Остановить", "ghost");
        stop.Click += (_, _) => StopCapture(T("Запись остановлена, браузер закрыт.", "Recording stopped; the browser was closed."));
        p.Children.Add(_browserBar = Bar(start, newest, mini, stop));

        _status.Margin = new Thickness(0, 0, 0, 14);
        p.Children.Add(_status);

        p.Children.Add(_eventsCard = Card(_eventsScroll, new Thickness(0)));

        _reveal = new CheckBox
        {
            Foreground = Theme.Ink, Margin = new Thickness(0, 0, 0, 12),
            Content = new TextBlock
            {
                Text = Lang.T("Показать личные значения на этом экране"), FontFamily = Theme.Font, FontSize = 12.5,
                Foreground = Theme.Muted, Margin = new Thickness(6, 0, 0, 0),
            },
        };
        // Ticking or unticking redraws only the field grid, with values shown or masked.
        _reveal.Checked += (_, _) => ShowDetails();
        _reveal.Unchecked += (_, _) => ShowDetails();
        var detailsBody = new StackPanel();
        detailsBody.Children.Add(_reveal);
        detailsBody.Children.Add(_details);
        p.Children.Add(_detailsCard = Card(detailsBody, new Thickness(16, 14, 16, 14)));

        Children.Add(UI.Scroll(p));
        // On expiry the screen is cleared and the status asks for a new read.
        _expiry.Tick += (_, _) => { Forget(); _status.Text = Lang.T("Время просмотра истекло. Прочитайте журнал заново."); };
        // Уход из раздела забывает прочитанное и останавливает запись браузера.
        Unloaded += (_, _) => Pick(_source);
        // This call must come after every control exists, because Pick calls Forget, and Forget
        // calls ShowEvents and ShowDetails, which use the cards, lists and checkbox.
        Pick(DiagnosticSource.WindowsTranscript);
        // Replaces the shorter prompt that Pick has just set.
        _status.Text = Lang.T("Нажмите «Прочитать события». Читаются уже сохранённые записи; Privacy не включает накопление и не сохраняет копию на диск.");
    }

    static WrapPanel Bar(params Button[] buttons)
    {
        var bar = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
        // A right and bottom margin on each button keeps wrapped rows spaced.
        foreach (var b in buttons) { b.Margin = new Thickness(0, 0, 10, 8); bar.Children.Add(b); }
        return bar;
    }

    static Border Card(UIElement child, Thickness padding)
    {
        var card = Theme.Card(child, padding);
        card.Margin = new Thickness(0, 0, 0, 14);
        return card;
    }

    // Кликабельная рамка: мышь, Enter/пробел и видимый фокус.
    static Border Clickable(Border b, string name, Action act)
    {
        // The original border is saved, so losing keyboard focus restores it after the focus
        // highlight.
        var brush = b.BorderBrush;
        b.Focusable = true;
        b.Cursor = Cursors.Hand;
        // The automation name lets screen readers announce the element, since a Border has no text
        // of its own.
        AutomationProperties.SetName(b, name);
        b.MouseLeftButtonUp += (_, _) => act();
        // Enter and Space run the same action as a click. Handled stops the key from reaching
        // parents.
        b.KeyDown += (_, k) => { if (k.Key is Key.Enter or Key.Space) { act(); k.Handled = true; } };
        b.GotKeyboardFocus += (_, _) => b.BorderBrush = Theme.Ink;
        b.LostKeyboardFocus += (_, _) => b.BorderBrush = brush;
        return b;
    }

    // ---------- источник ----------

    void Pick(DiagnosticSource source)
    {
        // The new source is stored before Forget, so the empty redraw already uses it.
        _source = source;
        Forget();
        // The chips are rebuilt on every pick so that only the active source is highlighted.
        _chips.Children.Clear();
        var label = Theme.T(Lang.T("Источник:"), 12.5, Theme.Muted);
        label.Margin = new Thickness(0, 5, 4, 6);
        _chips.Children.Add(label);
        var sources = new[]
        {
            (DiagnosticSource.WindowsTranscript, Lang.T("Диагностический журнал Windows (DDQ)")),
            (DiagnosticSource.WindowsErrorReports, Lang.T("Локальные отчёты об ошибках Windows")),
            (DiagnosticSource.BrowserRequests, T("Запросы браузера", "Browser requests")),
        };
        foreach (var (key, name) in sources)
        {
            bool on = key == _source;
            // Clicking the active chip does nothing. Any other chip calls Pick, which replaces the
            // chip itself.
            _chips.Children.Add(Clickable(new Border
            {
                Background = on ? Theme.Accent : Brushes.Transparent, BorderBrush = on ? Theme.Accent : Theme.LineStrong,
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 6), MinHeight = 28,
                Child = Theme.T(name.ToUpperInvariant(), 11, on ? Theme.Bg : Theme.Muted, FontWeights.Medium),
            }, name, () => { if (key != _source) Pick(key); }));
        }
        // In browser mode the status starts empty; StartCapture fills it.
        bool browser = source == DiagnosticSource.BrowserRequests;
        _about.Text = source switch
        {
            DiagnosticSource.WindowsTranscript => Lang.T("События диагностики Windows и конкретные поля в них. Это часть сбора данных на компьютере: содержимое запросов других приложений здесь не видно.")
                + "\n" + Lang.T("Событие в журнале не доказывает отправку: оно может ожидать передачи. Получатель этого канала — Microsoft; конечный адрес и доставка каждого события не установлены. Данные на экране очищаются через 5 минут и при выходе из раздела."),
            DiagnosticSource.WindowsErrorReports => Lang.T("Источник: Application / Windows Error Reporting, событие 1001. Это локально записанные поля отчётов об ошибках, а не содержимое сетевых запросов и не доказательство отправки в Microsoft. Читаются только записи текущей учётной записи. Значения скрыты; экран очищается через 5 минут и при выходе."),
            _ => T("Запросы, которые готовит браузер (Chrome или Edge), открытый программой в отдельном временном профиле: куда он обращается и с какими полями. Секреты авторизации не сохраняются. Запрос в списке не доказывает доставку: её подтверждает только ответ сервера. Список очищается при выходе из раздела.",
                "Requests prepared by a browser (Chrome or Edge) that the app opens in a separate temporary profile: where it connects and with which fields. Authentication secrets are not retained. A listed request does not prove delivery: only a server response confirms it. The list is cleared when you leave the section."),
        };
        _windowsBar.Visibility = browser ? Visibility.Collapsed : Visibility.Visible;
        _browserBar.Visibility = browser ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = browser ? "" : Lang.T("Нажмите «Прочитать события».");
    }

    // Забыть всё прочитанное: события, значения, запись браузера и мини-окно.
    void Forget()
    {
        // Any read in flight now holds an older generation, so its result is thrown away.
        _generation++;
        _expiry.Stop();
        // A null status keeps whatever message the caller sets next.
        StopCapture(null);
        _log?.Clear();
        _log = null;
        // The snapshot is emptied before it is dropped. In browser mode it is the log's own
        // snapshot.
        _snapshot?.Clear();
        _snapshot = null;
        _selected = null;
        // Unticking fires Unchecked, which redraws the details with no selection.
        _reveal.IsChecked = false;
        // Closing the window triggers its Closed handler, which resets _mini and _miniList.
        _mini?.Close();
        ShowEvents();
    }

    // ---------- журналы Windows ----------

    void Read(Button button)
    {
        // Forget runs first and increments _generation. The value captured next belongs to this
        // read.
        Forget();
        int generation = _generation;
        button.IsEnabled = false;
        _status.Text = Lang.T("Чтение существующего журнала Windows…");
        // Windows error reports use _reports; every other source uses _transcript.
        Async.Run(_source == DiagnosticSource.WindowsErrorReports ? _reports : _transcript, this, snapshot =>
        {
            button.IsEnabled = true;
            // Example: a read starts at generation 3, Clear raises it to 4, and the late result is
            // cleared and dropped without reaching the screen.
            if (generation != _generation) { snapshot.Clear(); return; }
            _snapshot = snapshot;
            _status.Text = Summary(snapshot);
            ShowEvents();
            // The timer starts only once events are on screen.
            _expiry.Start();
        }, err =>
        {
            button.IsEnabled = true;
            // A failure from a stale read changes nothing on screen.
            if (generation == _generation)
                _status.Text = Lang.T("Не удалось прочитать журнал Windows. Результат сбора неизвестен.") + " " + err;
        });
    }

    static string Summary(DiagnosticSnapshot s)
    {
        // Error reports show how many events were read; the transcript shows how many Windows
        // reports as available.
        bool reports = s.Source == DiagnosticSource.WindowsErrorReports;
        string text = s.Availability switch
        {
            DiagnosticAvailability.Available =>
                (reports ? Lang.T("Прочитаны локальные отчёты: ") + s.Events.Count : Lang.T("Доступны события Windows: ") + s.TotalAvailable)
                + Lang.T(" · прочитано в ") + s.ObservedAt.ToString("HH:mm:ss")
                + (s.Limited ? Lang.T(" · показана ограниченная выборка") : ""),
            DiagnosticAvailability.Empty => Lang.T(reports
                ? "В этой выборке нет отчётов об ошибках текущей учётной записи. Другие источники сбора данных этим не проверены."
                : "В доступном журнале нет событий. Это не доказывает отсутствие сбора данных."),
            _ when reports => Lang.T("Локальный журнал отчётов Windows недоступен. Его отсутствие не доказывает отсутствие сбора данных."),
            DiagnosticAvailability.AccessDenied => Lang.T("Windows отказала в доступе к диагностическому журналу. Сбор данных по этому результату оценить нельзя."),
            DiagnosticAvailability.Unsupported => Lang.T("Этот источник недоступен в данной Windows. Нужен Diagnostic Data Query API Windows 10 2004 или новее."),
            DiagnosticAvailability.Unavailable => Lang.T("Просмотр диагностических данных выключен или недоступен текущей учётной записи. Проверьте настройки Windows; Privacy не включает его автоматически."),
            DiagnosticAvailability.ServiceMissing => Lang.T("Этот журнал недоступен: служба диагностики Windows (DiagTrack) не установлена. Privacy не может показать его события и не восстанавливает телеметрию автоматически. Это не означает, что другие программы не собирают данные."),
            DiagnosticAvailability.ServiceStopped => Lang.T("Этот журнал недоступен: служба диагностики Windows (DiagTrack) не работает. Privacy сохраняет текущие настройки приватности и не запускает её автоматически. События сейчас прочитать нельзя."),
            _ => Lang.T("Не удалось прочитать журнал Windows. Результат сбора неизвестен."),
        };
        // The skipped count and the error code are appended to whichever message was chosen.
        return text + (s.SkippedRecords > 0 ? Lang.T(" · пропущено недоступных записей: ") + s.SkippedRecords : "")
            + (s.ErrorCode != null ? " · " + s.ErrorCode : "");
    }

    void OpenSettings()
    {
        // Страница «Диагностика и отзывы» параметров Windows.
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-feedback") { UseShellExecute = true }); }
        catch { _status.Text = Lang.T("Не удалось открыть настройки Windows."); }
    }

    // ---------- список и поля ----------

    void ShowEvents()
    {
        _events.Children.Clear();
        _miniList?.Children.Clear();
        // A selection that is no longer in the current snapshot is dropped, so the details never
        // show a forgotten event.
        if (_snapshot != null && _selected != null && !_snapshot.Events.Contains(_selected)) _selected = null;
        bool browser = _source == DiagnosticSource.BrowserRequests;
        // Запросы браузера — новые сверху.
        var events = _snapshot == null ? new List<DiagnosticEvent>()
            : browser ? Enumerable.Reverse(_snapshot.Events).ToList() : _snapshot.Events;
        foreach (var e in events)
        {
            var lines = new StackPanel();
            if (browser)
            {
                var x = RequestExplanation.Build(e);
                lines.Children.Add(Theme.T(x.Title, 14, Theme.Ink, FontWeights.Medium));
                foreach (var (text, brush) in new[] { (x.Destination, Theme.Ink), (x.Facts, Theme.Muted), (x.Body, Theme.Muted), (x.Status, Theme.Accent), (x.Basis, Theme.Dim) })
                    if (text.Length > 0) lines.Children.Add(Line(text, brush));
                // The mini-window row is built in the same pass. _miniList is null while that
                // window is closed.
                _miniList?.Children.Add(MiniRow(x));
            }
            else
            {
                lines.Children.Add(Theme.T(e.Name, 13.5, Theme.Ink, FontWeights.Medium));
                lines.Children.Add(Line(e.Producer + " · " + e.Delivery, Theme.Dim));
            }
            _events.Children.Add(Clickable(new Border
            {
                Background = e == _selected ? Theme.Alpha(Colors.White, 12) : Brushes.Transparent,
                BorderBrush = Theme.Line, BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 10, 14, 10), Child = lines,
            }, e.Name, () => { _selected = e; ShowEvents(); }));
        }
        // With no events, both the list card and the details card are hidden.
        _eventsCard.Visibility = _detailsCard.Visibility = events.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        ShowDetails();
    }

    static TextBlock Line(string text, Brush brush)
    {
        var t = Theme.T(text, 12, brush);
        t.Margin = new Thickness(0, 3, 0, 0);
        return t;
    }

    void ShowDetails()
    {
        _details.Children.Clear();
        var e = _selected;
        if (e == null)
        {
            _details.Children.Add(Theme.T(Lang.T("Выберите событие, чтобы увидеть имена полей. Их наличие не означает доступ ко всем данным приложения."), 12.5, Theme.Dim));
            return;
        }
        // The view depends on the checkbox: values are included only when it is ticked.
        var view = e.View(_reveal.IsChecked == true);
        if (_source != DiagnosticSource.BrowserRequests)
        {
            _details.Children.Add(Theme.T(Lang.T(_source == DiagnosticSource.WindowsErrorReports
                    ? "Источник: локальный отчёт об ошибке Windows (WER). Ниже — поля записанного отчёта; отправка не подтверждена. Значения скрыты до раскрытия."
                    : "Источник: диагностический журнал Windows · отправка не подтверждена · значения скрыты до раскрытия. Имена полей тоже могут содержать личную информацию.")
                + (view.Limited ? Lang.T(" · список или длинные значения ограничены") : ""), 12, Theme.Muted));
            // Tag ids are mapped through the snapshot's TagNames. An unknown id is shown as
            // "неизвестная категория" followed by its number.
            _details.Children.Add(Line(Lang.T("Категории Windows: ") + (e.TagIds.Length == 0 ? Lang.T("не указаны")
                : string.Join(", ", e.TagIds.Select(id => _snapshot!.TagNames.TryGetValue(id, out var name) ? name : Lang.T("неизвестная категория ") + id))), Theme.Muted));
        }
        // An error stored on the event wins over an error from building the view. Either way, no
        // field grid is drawn.
        if ((e.PayloadError ?? view.Error) is { } error)
        {
            _details.Children.Add(Line(Lang.T("Поля этого события недоступны: ") + error, Theme.Warn));
            return;
        }
        var grid = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // Columns are field, type and value, in a 2 : auto : 3 width ratio.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        Cells(grid, Theme.Dim, Lang.T("Поле"), Lang.T("Тип"), Lang.T("Значение"));
        foreach (var f in view.Fields) Cells(grid, Theme.Ink, f.Path, f.Type, f.Value);
        _details.Children.Add(grid);
    }

    static void Cells(Grid grid, Brush brush, params string[] texts)
    {
        // Each call appends one row and places texts[i] in column i. The type column is always
        // drawn dim.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (int i = 0; i < texts.Length; i++)
        {
            var cell = Theme.T(texts[i], 11.5, i == 1 ? Theme.Dim : brush);
            cell.Margin = new Thickness(0, 0, 12, 6);
            Grid.SetRow(cell, grid.RowDefinitions.Count - 1);
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }
    }

    // ---------- запросы браузера ----------

    async void StartCapture()
    {
        // Any earlier capture, log and list are forgotten before the new session starts.
        Forget();
        var capture = new BrowserCapture();
        var log = new BrowserRequestLog();
        _capture = capture;
        _log = log;
        // The page shows the log's live snapshot, so requests the log accepts appear on the next
        // ShowEvents.
        _snapshot = log.Snapshot;
        // Evaluated on each redraw, so the limited-sample note appears once the log becomes
        // limited.
        string Recording() => T("Идёт запись: ", "Recording: ") + capture.BrowserName
            + T(". Откройте сайт в открывшемся окне браузера.", ". Open a site in the browser window that appeared.")
            + (log.Snapshot.Limited ? Lang.T(" · показана ограниченная выборка") : "");
        // Сообщения приходят из потока чтения: разбираются в потоке UI, перерисовка — одна на пачку.
        capture.Message += message => Dispatcher.InvokeAsync(() =>
        {
            // Accept runs before the queued check, so every message of the current log is recorded
            // even when its redraw is skipped. Messages for a replaced log are ignored.
            if (_log != log || !log.Accept(message) || _renderQueued) return;
            _renderQueued = true;
            // Background priority lets the pending message dispatches run first, so one redraw
            // covers the whole burst.
            Dispatcher.InvokeAsync(() =>
            {
                _renderQueued = false;
                if (_log != log) return;
                ShowEvents();
                if (_capture == capture) _status.Text = Recording();
            }, DispatcherPriority.Background);
        });
        capture.Ended += () => Dispatcher.InvokeAsync(() =>
        {
            // A browser that closes by itself ends the session, unless a newer capture has already
            // replaced this one.
            if (_capture == capture) StopCapture(T("Браузер закрыт, запись остановлена.", "The browser was closed; recording stopped."));
        });
        _status.Text = T("Запуск браузера…", "Starting the browser…");
        try
        {
            // Status is updated only if the user has not switched or stopped while the browser was
            // starting.
            await capture.StartAsync();
            if (_capture == capture) _status.Text = Recording();
        }
        catch (Exception ex)
        {
            // A failure of a stale capture does not override the current status. The capture is
            // disposed either way.
            if (_capture == capture) { _capture = null; _status.Text = Failure(ex); }
            await capture.DisposeAsync();
        }
    }

    void StopCapture(string? status)
    {
        // _capture is cleared before disposing, so the Ended callback no longer matches and leaves
        // the status alone.
        var capture = _capture;
        if (capture == null) return;
        _capture = null;
        if (status != null) _status.Text = status;
        // Disposal is started without waiting for it, so the UI thread is not held.
        _ = capture.DisposeAsync().AsTask();
    }

    /// <summary>
    /// Known message codes from the capture map to readable texts. A cancellation is reported as a
    /// timeout, and anything else shows its raw message.
    /// </summary>
    static string Failure(Exception ex) => ex.Message switch
    {
        "capture_browser_missing" => T("Не найден Chrome или Edge: записать запросы нечем.", "Neither Chrome nor Edge was found: nothing to record with."),
        "capture_user_mismatch" => T("Программа работает под другой учётной записью, чем пользователь за компьютером: браузер для записи не запускается.",
            "The app runs under a different account than the signed-in user: the recording browser is not started."),
        "capture_launch_denied" => T("Windows не дала запустить браузер от имени пользователя за компьютером.", "Windows refused to start the browser as the signed-in user."),
        "capture_browser_closed" => T("Браузер закрылся до начала записи.", "The browser closed before recording started."),
        "capture_invalid_endpoint" => T("Браузер сообщил неожиданный адрес отладки: запись не начата.", "The browser reported an unexpected debugging address; recording did not start."),
        _ when ex is OperationCanceledException => T("Браузер не ответил вовремя: запись не начата.", "The browser did not respond in time; recording did not start."),
        _ => T("Не удалось начать запись: ", "Could not start recording: ") + ex.Message,
    };

    // Маленькое окно поверх остальных: идущий список, пока пользователь работает в браузере.
    void ShowMini()
    {
        // Only one mini window exists; a second click brings it to the front.
        if (_mini != null) { _mini.Activate(); return; }
        var list = new StackPanel { Margin = new Thickness(12) };
        var mini = new Window
        {
            Title = Lang.T("Мини-окно") + " · NORRORIO Privacy", Width = 380, Height = 460, Topmost = true,
            Background = Theme.Bg, Icon = Brand.WindowIcon(), Content = UI.Scroll(list),
        };
        mini.SourceInitialized += (_, _) => Brand.ApplyDarkTitleBar(mini);
        // Only the current window resets the fields, so an older window closing late cannot detach
        // a newer one.
        mini.Closed += (_, _) => { if (_mini == mini) { _mini = null; _miniList = null; } };
        _mini = mini;
        _miniList = list;
        // ShowEvents fills the new list from the current snapshot before the window appears.
        ShowEvents();
        mini.Show();
    }

    static FrameworkElement MiniRow(RequestExplanation x)
    {
        var s = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        s.Children.Add(Theme.T(x.Title, 12.5, Theme.Ink, FontWeights.Medium));
        foreach (var (text, brush) in new[] { (x.Destination, Theme.Ink), (x.Status, Theme.Accent), (x.BasisShort, Theme.Dim) })
            if (text.Length > 0) s.Children.Add(Line(text, brush));
        return s;
    }
}
