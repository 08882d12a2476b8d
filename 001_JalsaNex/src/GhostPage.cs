/*
 * Builds a page that shows programs reported by GhostScanner.Scan as cards with a remove button,
 * plus a quarantine card that lists removed entries with a restore button. Scanning, quarantine
 * listing, removal and restore all go through Async.Run, whose third argument receives the result
 * and fourth the error text; each handler then rebuilds the panel it affects. The quarantine is
 * reloaded on every load, while the automatic scan runs once per page instance and the button
 * rescans on demand. Removal and restore each ask for confirmation first, then refresh the scan
 * results or the quarantine.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace JalsaNex
{
    /// <summary>Продвинутое: находит установленные программы, которых нет в реестре (обход «Программ и
    /// компонентов»), и удаляет их: процессы, файлы, автозапуск, задачи, службы, доступы к данным.</summary>
    internal class GhostPage : Grid
    {
        private readonly Window _owner;
        /// <summary>
        /// Holds the scan result cards; every scan clears it and fills it again.
        /// </summary>
        private readonly StackPanel _list = new StackPanel();
        /// <summary>
        /// Rows for quarantine entries, shown inside _qcard.
        /// </summary>
        private readonly StackPanel _qlist = new StackPanel();
        /// <summary>
        /// Starts collapsed and becomes visible only once LoadQuarantine receives at least one
        /// entry.
        /// </summary>
        private readonly Border _qcard;
        private readonly TextBlock _status = new TextBlock { FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Dim };
        /// <summary>
        /// Set on the first Loaded event so later loads do not start another automatic scan.
        /// </summary>
        private bool _scanned;

        public GhostPage(Window owner)
        {
            _owner = owner;
            var stack = new StackPanel { Margin = new Thickness(16) };
            stack.Children.Add(UI.PageTitle("Программы-невидимки"));
            stack.Children.Add(UI.PageSub("Программы, установленные в обход «Программ и компонентов»."));

            var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            var rescan = Theme.Btn("Сканировать заново", "ghost");
            rescan.Click += (s, e) => Scan();
            bar.Children.Add(rescan);
            stack.Children.Add(bar);
            stack.Children.Add(_status);
            _status.Margin = new Thickness(0, 6, 0, 14);
            stack.Children.Add(_list);

            // ----- Карантин (восстановление удалённого) -----
            var qpanel = new StackPanel();
            qpanel.Children.Add(new TextBlock { Text = Lang.T("КАРАНТИН"), FontFamily = Theme.Font, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Theme.Dim, Margin = new Thickness(0, 0, 0, 4) });
            qpanel.Children.Add(new TextBlock { Text = Lang.T("Удалённые программы. Возвращаются только файлы."), FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Dim, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) });
            qpanel.Children.Add(_qlist);
            _qcard = new Border
            {
                Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 18, 0, 0), Child = qpanel, Visibility = Visibility.Collapsed
            };
            stack.Children.Add(_qcard);

            Children.Add(UI.Scroll(stack));

            // Loaded can fire again when the page is re-added to a visual tree. The quarantine is
            // refreshed each time, but the automatic scan runs only on the first load.
            Loaded += (s, e) =>
            {
                LoadQuarantine();
                if (_scanned) return;
                _scanned = true;
                Scan();
            };
        }

        private void LoadQuarantine()
        {
            // On success the handler rebuilds every row. Zero entries collapse the card, and three
            // entries show it with three rows. The error handler does nothing, so the card keeps
            // whatever it showed before.
            Async.Run(() => GhostScanner.QuarantineList(), this, items =>
            {
                _qlist.Children.Clear();
                _qcard.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
                foreach (var q in items) _qlist.Children.Add(QuarantineRow(q));
            }, err => { });
        }

        private FrameworkElement QuarantineRow(GhostScanner.QuarantineEntry q)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            var line1 = new StackPanel { Orientation = Orientation.Horizontal };
            line1.Children.Add(new TextBlock { Text = q.Name, FontFamily = Theme.Font, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center });
            // A default DateTime means no time is known, so it shows as an empty string instead of
            // 01.01.0001 00:00.
            line1.Children.Add(new TextBlock { Text = q.When == default ? "" : q.When.ToString("dd.MM.yyyy HH:mm"), FontFamily = Theme.Font, FontSize = 11, Foreground = Theme.Dim, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) });
            info.Children.Add(line1);
            // A null origin path is replaced by a localized "unknown path" note, and long paths
            // are cut with an ellipsis.
            info.Children.Add(new TextBlock { Text = "→ " + (q.OriginPath ?? Lang.T("исходный путь неизвестен")), FontFamily = Theme.Font, FontSize = 11, Foreground = Theme.Dim, TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            var btn = Theme.Btn("Восстановить", "ghost");
            btn.VerticalAlignment = VerticalAlignment.Center;
            btn.Click += (s, e) =>
            {
                // The message warns that only files return, so autorun entries, tasks and services
                // removed earlier stay gone. Cancelling leaves everything unchanged.
                if (!Dialogs.Confirm(_owner, Lang.T("Восстановить «") + q.Name + Lang.T("»?"),
                        Lang.T("Файлы вернутся в:") + "\n" + (q.OriginPath ?? "?") + "\n\n" +
                        Lang.T("Автозапуск, задачи и службы, снятые при удалении, восстановлены НЕ будут — программа не запустится сама, пока вы её не запустите."),
                        "Восстановить", false)) return;
                // Disabling the button stops a second restore of the same entry while this one
                // runs. Both outcomes call LoadQuarantine, which rebuilds the rows, so this button
                // is replaced rather than re-enabled.
                btn.IsEnabled = false;
                // The ?? operator binds more loosely than +, so a null result shows "Restored: "
                // followed by the origin path. A non-null result is shown unchanged.
                Async.Run(() => GhostScanner.RestoreFromQuarantine(q), this,
                    res => { Dialogs.Info(_owner, "Карантин", new[] { res ?? Lang.T("Восстановлено: ") + q.OriginPath }); LoadQuarantine(); },
                    err => { Dialogs.Info(_owner, "Карантин", new[] { Lang.T("Не удалось: ") + err }); LoadQuarantine(); });
            };
            Grid.SetColumn(btn, 1);
            grid.Children.Add(btn);
            return grid;
        }

        private void Scan()
        {
            // Old cards are removed before the scan starts, so stale results never sit under the
            // "scanning" status.
            _list.Children.Clear();
            _status.Text = Lang.T("Сканирование…");
            // The scanner reports each name it checks. Dispatcher.Invoke runs the status update on
            // the page's dispatcher thread, whichever thread the scanner calls from.
            Async.Run(() => GhostScanner.Scan(name => Dispatcher.Invoke(() => _status.Text = Lang.T("Проверяю: ") + name)), this, ghosts =>
            {
                _list.Children.Clear();
                // With two results the status reads the localized "found outside the registry: 2"
                // text, followed by the advice to remove only familiar programs.
                _status.Text = ghosts.Count == 0
                    ? Lang.T("Скрытых установок не найдено — чисто.")
                    : Lang.T("Найдено установок вне реестра: ") + ghosts.Count + Lang.T(". Удаляйте только знакомое вам.");
                // A section is added only when there is something to show. An empty result leaves
                // just the status line.
                if (ghosts.Count > 0)
                    _list.Children.Add(UI.Section(ghosts.Select(g => Row(g)).ToList()));
            }, err =>
            {
                // On failure the list is emptied and the error text goes into the status line.
                _list.Children.Clear();
                _status.Text = Lang.T("Сканирование не удалось: ") + err;
            });
        }

        private FrameworkElement Row(GhostApp g)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var info = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = g.Name, FontFamily = Theme.Font, FontSize = 14.5, FontWeight = FontWeights.Bold, Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center });
            // Location and SizeText appear as small pills after the name, each with its own left
            // margin.
            var loc = UI.Pill(g.Location, Theme.Dim); loc.Margin = new Thickness(10, 0, 0, 0); loc.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(loc);
            var sz = UI.Pill(g.SizeText, Theme.Muted); sz.Margin = new Thickness(6, 0, 0, 0); sz.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(sz);
            info.Children.Add(head);
            info.Children.Add(new TextBlock { Text = Lang.T("Издатель: ") + g.Publisher, FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Muted, Margin = new Thickness(0, 4, 0, 0) });
            info.Children.Add(new TextBlock { Text = g.Path, FontFamily = Theme.Font, FontSize = 11, Foreground = Theme.Dim, Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            // A risk hint is added in the warning colour only when the scanner set a non-empty
            // one.
            if (!string.IsNullOrEmpty(g.RiskHint))
                info.Children.Add(new TextBlock { Text = g.RiskHint, FontFamily = Theme.Font, FontSize = 11, Foreground = Theme.Warn, Margin = new Thickness(0, 3, 0, 0) });
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);

            var btn = Theme.Btn("Удалить", "danger");
            btn.VerticalAlignment = VerticalAlignment.Center;
            // Each card's handler captures its own GhostApp, so a click removes exactly that
            // entry.
            btn.Click += (s, e) => Remove(g);
            Grid.SetColumn(btn, 1);
            grid.Children.Add(btn);

            return new Border
            {
                Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 8), Child = grid
            };
        }

        private void Remove(GhostApp g)
        {
            // The dialog lists the size and path that will be moved to quarantine. If the user
            // declines, nothing runs.
            if (!Dialogs.Confirm(_owner, "Удалить «" + g.Name + "»?",
                    "Будут завершены процессы, удалены записи автозапуска, задачи планировщика, службы и доступы к камере/микрофону/гео. Файлы (" + g.SizeText + ") будут перемещены в карантин." + "\n\n" +
                    "Путь: " + g.Path + "\n\n" + "Папку можно вернуть из карантина (ProgramData\\NORRORIO Privacy\\quarantine). Удаляйте только приложения, которые вы узнаёте.",
                    "Удалить", true)) return;
            // On success the returned log is shown, then the page rescans so the removed program
            // drops out of the list. The quarantine is reloaded so the new entry appears.
            Async.Run(() => GhostScanner.Remove(g), this, log =>
            {
                Dialogs.Info(_owner, "Удаление завершено", log);
                Scan();
                LoadQuarantine();
            }, err =>
            {
                // On failure the page still rescans, but the quarantine is not reloaded.
                Dialogs.Info(_owner, "Удаление", new[] { "Не удалось: " + err });
                Scan();
            });
        }
    }
}
