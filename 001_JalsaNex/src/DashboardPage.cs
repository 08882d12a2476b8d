/*
 * Builds the privacy summary page and fills it from a snapshot that ReadCatalog produces: the
 * catalog items, each item's state and the count of entries in Sandbox.List. Load passes that
 * snapshot through Async.Run to Show, which turns it into a 0–100 score, six counter tiles,
 * recommendations and the list of changes that Enforce reports. A full scan also counts online
 * apps, autostart apps and ghost programs into fields that Show reads, so those three tiles show
 * "—" until a scan finishes. Restore and profile import do their work through Async.Run, report
 * the outcome in a dialog and then call Load to redraw the page. Show is the only method that sets
 * _items and _states, and RestoreAll needs them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace JalsaNex;

/// <summary>
/// «Обзор»: индекс приватности по каталогу, счётчики, рекомендации, что изменила
/// программа (и возврат всего), профиль отключений и текстовый отчёт.
/// </summary>
internal class DashboardPage : Grid
{
    /// <summary>
    /// First half of a dialog filter; both file dialogs append a translated "all files" pair to it.
    /// </summary>
    const string FileFilter = "*.txt|*.txt";
    /// <summary>
    /// Order fixes the tile indices: Show writes tile i through SetCount(i, …), so reordering
    /// labels means changing those indices too.
    /// </summary>
    static readonly string[] CountLabels =
    {
        "источников\nактивно", "уже\nотключено", "в защищённом\nконтейнере",
        "невидимок\nнайдено", "приложений\nсейчас в сети", "с автозапуском",
    };

    readonly Window _owner;
    readonly Action<string> _nav;
    readonly TextBlock _score = new() { Text = "—", FontFamily = Theme.Font, FontSize = 44, FontWeight = FontWeights.Bold, Foreground = Theme.Ink };
    readonly TextBlock _verdict = new() { FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock _scanStatus = new()
    {
        FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Dim, TextWrapping = TextWrapping.Wrap,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0),
    };
    /// <summary>
    /// Filled by BuildCounters during construction, before Load can run Show and write to the
    /// tiles.
    /// </summary>
    readonly TextBlock[] _counts = new TextBlock[CountLabels.Length];
    readonly StackPanel _recs = new();
    readonly StackPanel _changed = new();
    readonly Button _scanBtn = Theme.Btn("Сканировать всё", "primary");

    /// <summary>
    /// Null until the first successful Show; RestoreAll returns early while it is null.
    /// </summary>
    List<TelemetryItem>? _items;
    Dictionary<string, TState>? _states;
    int _ghosts = -1, _online = -1, _autostart = -1;   // -1: полного сканирования ещё не было

    public DashboardPage(Window owner, Action<string> nav)
    {
        _owner = owner;
        _nav = nav;
        var stack = new StackPanel { Margin = new Thickness(16) };
        stack.Children.Add(UI.PageTitle("Обзор приватности"));
        stack.Children.Add(UI.PageSub("Что активно и что можно закрыть."));

        var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        _scanBtn.Click += (_, _) => ScanAll();
        DockPanel.SetDock(_scanBtn, Dock.Left);
        bar.Children.Add(_scanBtn);
        bar.Children.Add(_scanStatus);
        stack.Children.Add(bar);

        var scoreRow = new StackPanel { Orientation = Orientation.Horizontal };
        scoreRow.Children.Add(_score);
        scoreRow.Children.Add(new TextBlock
        {
            Text = " / 100", FontFamily = Theme.Font, FontSize = 16, Foreground = Theme.Dim,
            VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 9),
        });
        stack.Children.Add(Card(Caption("ИНДЕКС ПРИВАТНОСТИ"), scoreRow, _verdict));

        stack.Children.Add(BuildCounters());

        var navs = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        navs.Children.Add(NavButton("Монитор телеметрии", "telemetry"));
        navs.Children.Add(NavButton("Программы-невидимки", "ghost"));
        stack.Children.Add(Card(Caption("РЕКОМЕНДАЦИИ"), _recs, navs));

        var restore = Theme.Btn("Вернуть всё как было", "ghost");
        restore.HorizontalAlignment = HorizontalAlignment.Left;
        restore.Margin = new Thickness(0, 12, 0, 0);
        restore.Click += (_, _) => RestoreAll();
        stack.Children.Add(Card(Caption("ЧТО ИЗМЕНЕНО"), _changed, restore));

        var save = Theme.Btn("Сохранить профиль…", "ghost");
        // The profile text comes from a delegate, so ExportProfile runs inside SaveText's
        // Async.Run work, after the user picks a path. The trailing string goes into the params
        // array and appears under the file path in the success dialog.
        save.Click += (_, _) => SaveText("Профиль", "Сохранить профиль NORRORIO Privacy", "norrorio-profile.txt",
            Enforce.ExportProfile, "Профиль сохранён", Lang.T("Перенесите его на другой компьютер и нажмите там «Применить профиль…»."));
        var apply = Theme.Btn("Применить профиль…", "ghost");
        apply.Margin = new Thickness(10, 0, 0, 0);
        apply.Click += (_, _) => ApplyProfile();
        stack.Children.Add(Card(Title("Профиль"), Sub("Профиль — список отключённых пунктов, без данных о вас и о ПК."), Row(save, apply)));

        var report = Theme.Btn("Сохранить отчёт…", "ghost");
        // No trailing strings here, so the success dialog shows only the file path.
        report.Click += (_, _) => SaveText("Отчёт", "Сохранить отчёт NORRORIO Privacy", "norrorio-report.txt",
            BuildReportText, "Отчёт сохранён");
        stack.Children.Add(Card(Title("Отчёт"), Sub("Только состояние источников сбора данных."), Row(report)));

        Children.Add(UI.Scroll(stack));
        // Runs on every Loaded event, so the summary is read again whenever the page is added back
        // to the visual tree.
        Loaded += (_, _) => Load();
    }

    /// <summary>Текст отчёта о состоянии (кнопка «Сохранить отчёт…» и ключ --report).</summary>
    public static string BuildReportText()
    {
        // Reads the catalog fresh and uses no instance fields, which lets the method stay static.
        var c = ReadCatalog();
        return StateReport.Build(DateTime.Now, Updater.CurrentVersion().ToString(3), Platform.Describe(),
            Rows(c.Items, c.States), c.Contained, Lang.T);
    }

    static (List<TelemetryItem> Items, Dictionary<string, TState> States, int Contained) ReadCatalog()
    {
        var items = TelemetryCatalog.All();
        return (items, TelemetryCatalog.States(items), Sandbox.List().Count);
    }

    // Строки каталога в виде строк отчёта: состояние словом, отметка «отключено нами».
    static List<StateReport.Row> Rows(List<TelemetryItem> items, Dictionary<string, TState> states)
    {
        // Ids that Enforce lists as its own, compared case-insensitively, so ByUs holds even if
        // the id casing differs between catalog and Enforce.
        var ours = new HashSet<string>(Enforce.All(), StringComparer.OrdinalIgnoreCase);
        // The states[i.Id] indexer throws KeyNotFoundException if States lacks an item's id; any
        // TState other than Active, Off or Absent becomes "unknown".
        return items.Select(i => new StateReport.Row
        {
            Name = i.Name, Category = i.Category, Optional = i.Optional, ByUs = ours.Contains(i.Id),
            State = states[i.Id] switch
            {
                TState.Active => "active", TState.Off => "off", TState.Absent => "absent", _ => "unknown",
            },
        }).ToList();
    }

    void Load()
    {
        _verdict.Foreground = Theme.Muted;
        _verdict.Text = Lang.T("считаю…");
        // On success Show receives the ReadCatalog tuple; on error Failed receives the message.
        Async.Run(ReadCatalog, this, Show, Failed);
    }

    void ScanAll()
    {
        // The button stays disabled until ScanDone, which runs on both the success and the error
        // path, so a second scan can't start mid-scan.
        _scanBtn.IsEnabled = false;
        _scanBtn.Content = Lang.T("Полное сканирование…").ToUpperInvariant();
        _scanStatus.Text = Lang.T("Сканирую телеметрию, приложения и невидимки…");
        // The three scans run in sequence inside one delegate, and the ghost scanner gets a no-op
        // progress callback. In the result, Item1 is the catalog tuple, Item2 the app list and
        // Item3 the ghost list.
        Async.Run(() => (ReadCatalog(), AppInventory.Scan(), GhostScanner.Scan(_ => { })), this, r =>
        {
            // The counts are stored before Show runs, so tiles 3–5 show fresh values instead of
            // -1. For example, 12 apps with 3 having NetworkNow gives _online = 3.
            _online = r.Item2.Count(a => a.NetworkNow);
            _autostart = r.Item2.Count(a => a.HasAutostart);
            _ghosts = r.Item3.Count;
            ScanDone();
            Show(r.Item1);
        }, err => { ScanDone(); Failed(err); });
    }

    void ScanDone()
    {
        _scanBtn.IsEnabled = true;
        _scanBtn.Content = Lang.T("Сканировать всё").ToUpperInvariant();
        _scanStatus.Text = "";
    }

    void Failed(string err)
    {
        _verdict.Foreground = Theme.Danger;
        // The verdict line also shows errors; Show sets its color back to Muted on the next
        // success.
        _verdict.Text = Lang.T("Не удалось собрать сводку: ") + err;
    }

    void Show((List<TelemetryItem> Items, Dictionary<string, TState> States, int Contained) c)
    {
        _items = c.Items;
        _states = c.States;

        // Uses the same rows as the saved report, so the page and the report agree on the score.
        // Thresholds: 85 gives mint and "good", 60 gives warn, 49 gives danger.
        int score = StateReport.Score(Rows(_items, _states));
        _score.Text = score.ToString();
        _score.Foreground = score >= 80 ? Theme.Mint : score >= 50 ? Theme.Warn : Theme.Danger;
        _verdict.Foreground = Theme.Muted;
        _verdict.Text = Lang.T(score >= 80 ? "Хорошая гигиена данных" : score >= 50 ? "Есть что закрыть" : "Много активных источников");

        // Only Active and Off are counted in tiles 0 and 1; Absent and other states appear in
        // neither.
        SetCount(0, _states.Values.Count(s => s == TState.Active), true);
        SetCount(1, _states.Values.Count(s => s == TState.Off), false);
        SetCount(2, c.Contained, false);
        // Before any full scan these three values are -1, and SetCount shows them as "—".
        SetCount(3, _ghosts, true);
        SetCount(4, _online, true);
        SetCount(5, _autostart, true);

        // Both panels are cleared on every Show, so repeated loads replace the lines instead of
        // adding to them.
        _recs.Children.Clear();
        // Only non-optional items that are active are listed. Names are translated first, then
        // Names cuts the list to five.
        var open = _items.Where(i => !i.Optional && _states[i.Id] == TState.Active).Select(i => Lang.T(i.Name)).ToList();
        _recs.Children.Add(Line(open.Count == 0
            ? Lang.T("Небезопасных активных источников нет.")
            : Lang.T("Активно: ") + Names(open) + Lang.T(" — можно отключить в мониторе телеметрии.")));
        // Three cases: -1 (no scan yet) suggests scanning, a positive count reports it, and zero
        // adds no line.
        if (_ghosts < 0) _recs.Children.Add(Line(Lang.T("Проверьте систему на программы-невидимки.")));
        else if (_ghosts > 0)
            _recs.Children.Add(Line(Lang.T("Невидимок вне реестра: ") + _ghosts + Lang.T(" — проверьте список в разделе «Программы-невидимки».")));

        _changed.Children.Clear();
        int ours = Enforce.Changed(_items).Count;
        _changed.Children.Add(Line(ours > 0
            ? Lang.T("Отключено этой программой: ") + ours
            : Lang.T("Программа пока ничего не меняла на этом компьютере.")));
        // Items that Enforce.Returned finds for the current states get a warning-colored caption
        // and a name line; an empty result adds nothing.
        var back = Enforce.Returned(_items, _states);
        if (back.Count > 0)
        {
            var cap = Caption("ВЕРНУЛОСЬ ПОСЛЕ ОБНОВЛЕНИЯ");
            cap.Foreground = Theme.Warn;
            cap.Margin = new Thickness(0, 10, 0, 4);
            _changed.Children.Add(cap);
            _changed.Children.Add(Line(Names(back.Select(i => Lang.T(i.Name)).ToList())));
        }
    }

    // Цвет счётчика: «плохой» (0 — хорошо) или «хороший» (больше нуля — хорошо); -1 — ещё не сканировали.
    void SetCount(int i, int n, bool bad)
    {
        // The tone is computed for -1 as well, but negative counts are shown as "—". Good maps to
        // mint, Warn to warn, and anything else to ink.
        var tone = bad ? ListFilter.ToneBadCount(n) : ListFilter.ToneGoodCount(n);
        _counts[i].Text = n < 0 ? "—" : n.ToString();
        _counts[i].Foreground = tone == ListFilter.Tone.Good ? Theme.Mint : tone == ListFilter.Tone.Warn ? Theme.Warn : Theme.Ink;
    }

    void RestoreAll()
    {
        if (_items == null) return;
        if (!Dialogs.Confirm(_owner, "Вернуть всё как было",
                "Все источники, отключённые этой программой, вернутся в исходное состояние — то, которое было до вмешательства. Продолжить?",
                "Вернуть всё как было", false))
            return;
        // The local copy keeps the delegate working on the list that was confirmed, even if Load
        // replaces _items before the work runs.
        var items = _items;
        Async.Run(() =>
        {
            // Enforce.RestoreAll returns the number restored and fills failed. Diag records
            // success only when failed is empty.
            int n = Enforce.RestoreAll(items, out var failed);
            AppContainerLaunch.CleanupAll();
            Diag.Action("возврат всех изменений", failed.Count == 0, "возвращено " + n + ", не удалось " + failed.Count);
            var lines = new List<string> { Lang.T("Возвращено источников: ") + n + "." };
            AddGroup(lines, "Не удалось вернуть:", failed);
            return lines;
        }, this, lines => { Dialogs.Info(_owner, "Возврат изменений", lines); Load(); },
            err => { Dialogs.Info(_owner, "Возврат изменений", Lang.T("Не удалось вернуть: ") + err); Load(); });
    }

    void ApplyProfile()
    {
        var dlg = new OpenFileDialog { Title = Lang.T("Выберите файл профиля"), Filter = FileFilter + "|" + Lang.T("Все файлы") + "|*.*" };
        // ShowDialog returns bool?, so only an explicit true continues; cancelling or closing the
        // dialog returns.
        if (dlg.ShowDialog(_owner) != true) return;
        if (!Dialogs.Confirm(_owner, "Применить профиль",
                "Перечисленные в файле источники будут отключены на этом компьютере. Всё обратимо — вернуть можно кнопкой «Вернуть всё как было». Продолжить?",
                "Применить профиль", false))
            return;
        string path = dlg.FileName;
        Async.Run(() =>
        {
            // The file, the catalog and the states are all read inside the work, without using the
            // page's snapshot.
            string text = File.ReadAllText(path);
            var items = TelemetryCatalog.All();
            // Returns the number of items disabled and fills three name lists, which are shown as
            // separate groups below.
            int n = Enforce.ImportProfile(text, items, TelemetryCatalog.States(items),
                out var unknown, out var absent, out var failed);
            Diag.Action("применение профиля", failed.Count == 0, "отключено " + n + ", не поддалось " + failed.Count);
            var lines = new List<string> { Lang.T("Отключено по профилю: ") + n + "." };
            AddGroup(lines, "Не удалось отключить:", failed);
            AddGroup(lines, "Нет на этом компьютере (пропущено):", absent);
            AddGroup(lines, "Неизвестные пункты — профиль сделан в более новой версии:", unknown);
            return lines;
        }, this, lines => { Dialogs.Info(_owner, "Профиль применён", lines); Load(); },
            err => Dialogs.Info(_owner, "Применить профиль", Lang.T("Не удалось применить: ") + err));
    }

    // Сохранение текста в выбранный файл; итог — в диалоге с путём.
    void SaveText(string title, string dialogTitle, string fileName, Func<string> text, string doneTitle, params string[] after)
    {
        var dlg = new SaveFileDialog
        {
            Title = Lang.T(dialogTitle), FileName = fileName, DefaultExt = ".txt",
            Filter = FileFilter + "|" + Lang.T("Все файлы") + "|*.*",
        };
        if (dlg.ShowDialog(_owner) != true) return;
        string path = dlg.FileName;
        // text() is called inside the work and written as UTF-8; Encoding.UTF8 adds a byte-order
        // mark. The chosen path is then shown in the success dialog.
        Async.Run(() => { File.WriteAllText(path, text(), System.Text.Encoding.UTF8); return path; }, this,
            p => Dialogs.Info(_owner, doneTitle, new[] { Lang.T("Файл: ") + p }.Concat(after)),
            err => Dialogs.Info(_owner, title, Lang.T("Не удалось сохранить: ") + err));
    }

    static void AddGroup(List<string> lines, string title, List<string> names)
    {
        // An empty group adds neither its heading nor any lines. The heading and each name go
        // through Lang.T.
        if (names.Count == 0) return;
        lines.Add(Lang.T(title));
        lines.AddRange(names.Select(Lang.T));
    }

    // Первые пять имён через запятую, остальные — числом.
    static string Names(List<string> names) =>
        string.Join(", ", names.Take(5)) + (names.Count > 5 ? " " + Lang.T("…и ещё ") + (names.Count - 5) : "");

    FrameworkElement BuildCounters()
    {
        // Three columns put the six tiles in two rows. The negative margin cancels the tiles'
        // 5-unit margins so the outer edges line up with the cards.
        var grid = new UniformGrid { Columns = 3, Margin = new Thickness(-5, -5, -5, 9) };
        for (int i = 0; i < CountLabels.Length; i++)
        {
            var s = new StackPanel();
            // The assignment inside Add stores each number TextBlock in _counts for SetCount.
            s.Children.Add(_counts[i] = new TextBlock
            {
                Text = "—", FontFamily = Theme.Font, FontSize = 28, FontWeight = FontWeights.Bold, Foreground = Theme.Ink,
            });
            s.Children.Add(new TextBlock
            {
                Text = Lang.T(CountLabels[i]), FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Muted,
                Margin = new Thickness(0, 4, 0, 0),
            });
            var tile = Card(s);
            // Replaces the 14-unit bottom margin that Card sets, so tiles are spaced evenly.
            tile.Margin = new Thickness(5);
            grid.Children.Add(tile);
        }
        return grid;
    }

    Button NavButton(string label, string key)
    {
        var b = Theme.Btn(label, "ghost");
        b.Margin = new Thickness(0, 0, 10, 0);
        // The key goes to the navigation callback from the constructor: "telemetry" or "ghost".
        b.Click += (_, _) => _nav(key);
        return b;
    }

    static Border Card(params UIElement[] children)
    {
        var s = new StackPanel();
        foreach (var c in children) s.Children.Add(c);
        // Children stack vertically with 20/16 padding; the 14-unit bottom margin spaces the cards
        // apart.
        var card = Theme.Card(s, new Thickness(20, 16, 20, 16));
        card.Margin = new Thickness(0, 0, 0, 14);
        return card;
    }

    static StackPanel Row(params Button[] buttons)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var b in buttons) p.Children.Add(b);
        return p;
    }

    static TextBlock Caption(string text) => new()
    {
        Text = Lang.T(text), FontFamily = Theme.Font, FontSize = 11, FontWeight = FontWeights.Bold,
        Foreground = Theme.Dim, Margin = new Thickness(0, 0, 0, 8),
    };

    static TextBlock Title(string text) => new()
    {
        Text = Lang.T(text), FontFamily = Theme.Font, FontSize = 15, FontWeight = FontWeights.Bold,
        Foreground = Theme.Ink, Margin = new Thickness(0, 0, 0, 4),
    };

    static TextBlock Sub(string text) => new()
    {
        Text = Lang.T(text), FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Muted,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12),
    };

    /// <summary>
    /// Unlike Caption, Title and Sub, this does not translate its text; callers pass text that
    /// Lang.T has already translated.
    /// </summary>
    static TextBlock Line(string text) => new()
    {
        Text = text, FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Ink,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6),
    };
}
