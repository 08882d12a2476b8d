/*
 * Builds a WPF page that scans a catalog of telemetry sources, lists them by category with a
 * switch for each, and shows live outbound TCP connections. Load fetches the items and their
 * states through Async.Run and stores them in _items and _states. RenderList, ShowScanSummary and
 * ShowReturned all draw from that shared pair, and the search box and active-only checkbox
 * re-render from it without rescanning. A toggle, the mass-disable button and the re-disable
 * banner change sources inside Async.Run work delegates and record or drop ids with Enforce. They
 * then either patch the cached state in place or call Load again. While the page is loaded, a
 * DispatcherTimer refreshes the connection card every four seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalsaNex
{
    /// <summary>Модуль монитора телеметрии: список, живые соединения, массовое отключение.</summary>
    class TelemetryPage : Grid
    {
        /// <summary>
        /// Owner window for every dialog this page opens.
        /// </summary>
        readonly Window _owner;
        /// <summary>
        /// Holds the category headers and item rows; RenderList clears and refills it on every
        /// filter change.
        /// </summary>
        readonly StackPanel _list = new StackPanel();
        /// <summary>
        /// Rows of the connection card, rebuilt whole on each refresh.
        /// </summary>
        readonly StackPanel _conns = new StackPanel();
        /// <summary>
        /// Filled by ShowScanSummary after each successful scan.
        /// </summary>
        readonly TextBlock _scanSummary = new TextBlock
        {
            FontFamily = Theme.Font, FontSize = 12.5,
            Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14)
        };
        /// <summary>
        /// Starts collapsed; ShowReturned fills and shows it only when Enforce.Returned reports at
        /// least one item.
        /// </summary>
        readonly Border _returnedBanner = new Border { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 14) };
        /// <summary>
        /// Created by StartConnTimer on each Loaded and stopped on Unloaded; stays null in
        /// ShotMode, which is why Unloaded checks it.
        /// </summary>
        DispatcherTimer _timer;
        /// <summary>
        /// Null until the first scan succeeds; RenderList and DisableAllSafe return early while it
        /// is null.
        /// </summary>
        List<TelemetryItem> _items;
        /// <summary>
        /// Keyed by item Id. RenderList indexes it for every item, so each Id in _items must be
        /// present. ApplyToggle overwrites single entries after an operation.
        /// </summary>
        Dictionary<string, TState> _states;
        /// <summary>
        /// Search text; every change re-renders the list from the cached scan.
        /// </summary>
        readonly TextBox _filter = new TextBox
        {
            FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Ink,
            Background = Theme.Bg2,
            BorderBrush = Theme.LineStrong, BorderThickness = new Thickness(1),
            Padding = new Thickness(12, 8, 12, 8),
            CaretBrush = Theme.Ink, MinWidth = 260, MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// When checked, RenderList passes only=true to ListFilter.Telemetry together with each
        /// item's Active flag.
        /// </summary>
        readonly CheckBox _onlyActive = new CheckBox
        {
            IsChecked = false, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Ink, Margin = new Thickness(16, 0, 0, 0)
        };

        /// <summary>
        /// Lays out the page top to bottom: title, profile line, scan summary, returned banner,
        /// action buttons, filters, the connection card (outside ShotMode) and the list. No scan
        /// runs here; Load waits for the Loaded event.
        /// </summary>
        public TelemetryPage(Window owner)
        {
            _owner = owner;
            var stack = new StackPanel { Margin = new Thickness(16, 16, 16, 16) };
            stack.Children.Add(UI.PageTitle("Монитор телеметрии"));
            stack.Children.Add(UI.PageSub("Источники сбора данных на этом ПК. Всё обратимо."));
            stack.Children.Add(BuildProfileLine());
            stack.Children.Add(_scanSummary);
            stack.Children.Add(_returnedBanner);

            var topBar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 18) };
            var refresh = Theme.Btn("Обновить список", "ghost", null);
            // Reruns the full scan, replacing both cached items and states.
            refresh.Click += delegate { Load(); };
            var massDisable = Theme.Btn("Отключить всё безопасное", "primary", null);
            massDisable.Margin = new Thickness(10, 0, 0, 0);
            massDisable.Click += delegate { DisableAllSafe(); };
            topBar.Children.Add(refresh);
            topBar.Children.Add(massDisable);
            stack.Children.Add(topBar);

            // Filters sit directly above the list: they act on the list, not on
            // the scan or the action row.
            var filter = new DockPanel { Margin = new Thickness(0, 0, 0, 18) };
            _onlyActive.Content = new TextBlock
            {
                Text = Lang.T("Только активные"), FontFamily = Theme.Font,
                FontSize = 13, Foreground = Theme.Ink, Margin = new Thickness(6, 0, 0, 0)
            };
            AutomationProperties.SetName(_onlyActive, Lang.T("Только активные"));
            AutomationProperties.SetName(_filter, Lang.T("Поиск: название или описание"));
            DockPanel.SetDock(_onlyActive, Dock.Right);
            filter.Children.Add(_onlyActive);
            var searchHost = new Grid();
            searchHost.Children.Add(_filter);
            // A hint overlay that ignores hit testing keeps the empty state
            // readable without changing the filter text semantics.
            var filterHint = new TextBlock
            {
                Text = Lang.T("Поиск: название или описание"), FontFamily = Theme.Font,
                FontSize = 13, Foreground = Theme.Dim,
                Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            searchHost.Children.Add(filterHint);
            // The hint shows only while the text is empty, so typing one character collapses it
            // and deleting that character brings it back. Each edit also re-renders the list.
            _filter.TextChanged += (s, e) => { filterHint.Visibility = _filter.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; RenderList(); };
            _onlyActive.Checked += delegate { RenderList(); };
            _onlyActive.Unchecked += delegate { RenderList(); };
            filter.Children.Add(searchHost);
            stack.Children.Add(filter);

            // In ShotMode neither the connection card nor its timer is created, so _conns never
            // appears.
            if (!MainWindow.ShotMode)
            {
                var connCard = Theme.Card(BuildConnHeader());
                connCard.Margin = new Thickness(0, 0, 0, 22);
                ((StackPanel)connCard.Child).Children.Add(_conns);
                stack.Children.Add(connCard);
            }
            stack.Children.Add(_list);

            Children.Add(UI.Scroll(stack));
            // Each Loaded rescans and, outside ShotMode, creates a new timer. Unloaded stops
            // whichever timer is current.
            Loaded += delegate { Load(); if (!MainWindow.ShotMode) StartConnTimer(); };
            Unloaded += delegate { if (_timer != null) _timer.Stop(); };
        }

        FrameworkElement BuildProfileLine()
        {
            // current is true in ShotMode or when Ops.HkcuIsInteractiveUser returns true.
            // Otherwise the line turns Warn-colored and names both the profile user and the
            // interactive user.
            bool current = MainWindow.ShotMode || Ops.HkcuIsInteractiveUser();
            string user = MainWindow.ShotMode ? Lang.T("основной профиль") : Ops.CurrentUserName();
            var line = new TextBlock
            {
                FontFamily = Theme.Font, FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                Foreground = current ? Theme.Dim : Theme.Warn,
                Margin = new Thickness(0, 0, 0, 16)
            };
            line.Text = current
                ? Lang.T("Пользовательские пункты применяются к профилю: ") + user
                : Lang.T("Внимание: пользовательские пункты применяются к профилю ") + user
                  + Lang.T(", а за компьютером работает ") + Ops.InteractiveUserName()
                  + Lang.T(". Пункты с машинной политикой действуют на всех, остальные — только на первый профиль.");
            return line;
        }

        StackPanel BuildConnHeader()
        {
            var s = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            head.Children.Add(new TextBlock
            {
                Text = Lang.T("Открытые TCP-соединения"), FontFamily = Theme.Font, FontSize = 15,
                FontWeight = FontWeights.Bold, Foreground = Theme.Ink
            });
            s.Children.Add(head);
            s.Children.Add(new TextBlock
            {
                Text = Lang.T("Обновляется каждые 4 с. Компания по IP — приблизительно."),
                FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Dim,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });
            return s;
        }

        /// <summary>
        /// The interval matches the four seconds promised in BuildConnHeader. The direct
        /// RefreshConns call fills the card at once instead of after the first interval.
        /// </summary>
        void StartConnTimer()
        {
            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(4);
            _timer.Tick += delegate { RefreshConns(); };
            _timer.Start();
            RefreshConns();
        }

        /// <summary>
        /// Groups connections by process and keeps the twelve groups with the most connections.
        /// Example: 30 connections from one process to five distinct endpoints give a badge of 30,
        /// up to three distinct non-null owners, and the first four distinct "remote:port" strings.
        /// </summary>
        void RefreshConns()
        {
            Async.Run(() =>
            {
                return Ops.ActiveConnections()
                    .GroupBy(c => c.Process)
                    .Select(g => new
                    {
                        Name = g.Key,
                        Count = g.Count(),
                        Owners = string.Join(", ", g.Where(x => x.Owner != null).Select(x => x.Owner).Distinct().Take(3)),
                        Sample = string.Join(", ", g.Select(x => x.Remote + ":" + x.RemotePortNum).Distinct().Take(4))
                    })
                    .OrderByDescending(g => g.Count)
                    .Take(12)
                    .ToList();
            },
            this, groups =>
            {
                // Clearing first makes each refresh replace the previous rows rather than append
                // to them.
                _conns.Children.Clear();
                if (groups.Count == 0)
                {
                    _conns.Children.Add(new TextBlock
                    {
                        Text = Lang.T("Нет активных внешних соединений."),
                        FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Dim
                    });
                    return;
                }
                foreach (var g in groups)
                {
                    var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
                    var badge = UI.Pill(g.Count.ToString(), Theme.Accent);
                    // MinWidth keeps the badge from shrinking for short counts; the right margin
                    // separates it from the fixed-width name column.
                    badge.MinWidth = 34; badge.Margin = new Thickness(0, 0, 12, 0);
                    DockPanel.SetDock(badge, Dock.Left);
                    row.Children.Add(badge);
                    var name = new TextBlock
                    {
                        Text = g.Name, FontFamily = Theme.Font, FontSize = 12.5, FontWeight = FontWeights.Medium,
                        Foreground = Theme.Ink, Width = 150
                    };
                    DockPanel.SetDock(name, Dock.Left);
                    row.Children.Add(name);
                    // Owners is empty when no connection in the group had an owner, and then the
                    // infrastructure label is left out.
                    if (g.Owners.Length > 0)
                    {
                        var own = new TextBlock
                        {
                            Text = Lang.T("Инфраструктура: ") + g.Owners, FontFamily = Theme.Font, FontSize = 11.5,
                            FontWeight = FontWeights.Medium, Foreground = Theme.Accent,
                            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
                        };
                        DockPanel.SetDock(own, Dock.Left);
                        row.Children.Add(own);
                    }
                    // As the last DockPanel child this fills the remaining width, trimmed with an
                    // ellipsis when it is too long.
                    row.Children.Add(new TextBlock
                    {
                        Text = g.Sample, FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Dim,
                        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
                    });
                    _conns.Children.Add(row);
                }
            }, delegate { });
        }

        /// <summary>
        /// Shows a placeholder, then scans the catalog and the item states in the work delegate. On
        /// success it caches both and draws the list, summary and banner. On failure it replaces
        /// the list with the error text, and _items and _states keep their previous values.
        /// </summary>
        void Load()
        {
            _list.Children.Clear();
            _list.Children.Add(new TextBlock
            {
                Text = Lang.T("Сканирование источников…"), FontFamily = Theme.Font, FontSize = 13,
                Foreground = Theme.Dim
            });
            Async.Run(delegate
            {
                var items = TelemetryCatalog.All();
                var states = TelemetryCatalog.States(items);
                return System.Tuple.Create(items, states);
            }, this, r =>
            {
                _items = r.Item1;
                _states = r.Item2;
                // In ShotMode the filters are preset from ShotQuery and ShotOption, but only when
                // at least one of them is set. Setting them fires the change handlers, which
                // re-render; the explicit RenderList below covers the case where nothing changed.
                if (MainWindow.ShotMode && (MainWindow.ShotQuery.Length > 0 || MainWindow.ShotOption == "active"))
                {
                    _onlyActive.IsChecked = MainWindow.ShotOption == "active";
                    _filter.Text = MainWindow.ShotQuery;
                }
                RenderList();
                ShowScanSummary(_states);
                ShowReturned(_states);
            }, delegate(string err)
            {
                _list.Children.Clear();
                _list.Children.Add(new TextBlock
                {
                    Text = Lang.T("Сканирование не удалось: ") + err,
                    FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Danger, TextWrapping = TextWrapping.Wrap
                });
            });
        }

        /// <summary>
        /// Rebuilds the list from the cache without rescanning. Items are grouped by Category in
        /// catalog order. Each group keeps the items ListFilter.Telemetry accepts, given the
        /// translated name, description and category, the Active flag, the query and the checkbox.
        /// Groups left empty get no header.
        /// </summary>
        void RenderList()
        {
            if (_items == null || _states == null) return;
            string q = _filter.Text ?? "";
            bool only = _onlyActive.IsChecked ?? false;
            _list.Children.Clear();
            // Counts visible rows across all groups to choose the empty-state message.
            int shown = 0;
            foreach (var group in _items.GroupBy(i => i.Category))
            {
                var sel = group.Where(
                    i => ListFilter.Telemetry(Lang.T(i.Name), Lang.T(i.Sends), Lang.T(i.Category),
                        _states[i.Id] == TState.Active, q, only)).ToList();
                if (sel.Count == 0) continue;
                _list.Children.Add(CategoryHeader(group.Key));
                _list.Children.Add(UI.Section(sel.Select(item => Row(item, _states[item.Id])).ToList()));
                shown += sel.Count;
            }
            // Example: with the checkbox on and a blank or whitespace-only query, zero rows means
            // nothing is active, so the first message appears. Any non-blank query gets the
            // "nothing found" message instead.
            if (shown == 0)
            {
                _list.Children.Add(new TextBlock
                {
                    Text = Lang.T(only && q.Trim().Length == 0
                        ? "Активных источников нет: всё найденное на этом ПК отключено."
                        : "Ничего не найдено. Измените запрос или снимите фильтр."),
                    FontFamily = Theme.Font, FontSize = 13, Foreground = Theme.Dim,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 0, 0)
                });
            }
        }

        void ShowScanSummary(Dictionary<string, TState> states)
        {
            // all is the total entry count, so a state outside Active, Off and Absent is counted
            // in the total but in none of the three buckets.
            int all = states.Count;
            int active = 0, off = 0, absent = 0;
            foreach (var kv in states)
            {
                if (kv.Value == TState.Active) active++;
                else if (kv.Value == TState.Off) off++;
                else if (kv.Value == TState.Absent) absent++;
            }
            _scanSummary.Text = Lang.T("Проверено источников из каталога: ") + all + Lang.T(".  Активны здесь: ") + active
                + Lang.T(".  Отключены: ") + off + Lang.T(".  Не установлены на этом ПК: ") + absent + ".";
        }

        void ShowReturned(Dictionary<string, TState> states)
        {
            // Enforce.Returned decides which items count as returned; the banner only lists them
            // and offers to reapply.
            List<TelemetryItem> back = Enforce.Returned(_items, states);
            if (back.Count == 0) { _returnedBanner.Visibility = Visibility.Collapsed; return; }
            var names = new List<string>();
            // Example: six returned items show four names followed by " и ещё 2"; with three, all
            // three names appear with no suffix.
            foreach (TelemetryItem i in System.Linq.Enumerable.Take(back, 4)) names.Add(Lang.T(i.Name));
            string more = string.Join(", ", names);
            if (back.Count > names.Count) more += Lang.T(" и ещё ") + (back.Count - names.Count);
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = Lang.T("Вернулось после обновления: ") + more + ".",
                FontFamily = Theme.Font, FontSize = 13, FontWeight = FontWeights.Medium,
                Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(new TextBlock
            {
                Text = Lang.T("Снова активно после вашего отключения."),
                FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 10)
            });
            Button btn = Theme.Btn("Отключить снова", "primary", Theme.Warn);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Click += delegate
            {
                // The button stays disabled; both callbacks call Load, which rebuilds the banner.
                btn.IsEnabled = false;
                // Assigned in the work delegate and read in the success callback, which runs after
                // the work returns, so it carries the failure lines for this reapply.
                string[] why = null;
                Async.Run(() => { int n = Enforce.Reapply(back);
                                  why = Enforce.FailureLines(Enforce.LastFailed);
                                  return n; },
                    this, delegate(int n)
                {
                    var lines = new List<string> { Lang.T("Выключено повторно: ") + n + Lang.T(" из ") + back.Count + "." };
                    // Example: 3 of 4 re-disabled gives "3 из 4" followed by the failure lines.
                    // When n equals back.Count, or why is null, the closing line is added instead.
                    if (n < back.Count && why != null) lines.AddRange(why);
                    else lines.Add("Все вернувшиеся источники снова отключены.");
                    Dialogs.Info(_owner, "Повторное отключение", lines.ToArray());
                    // Rescans so the banner and list reflect the states after the reapply.
                    Load();
                },
                    delegate(string err) { Dialogs.Info(_owner, "Повторное отключение", new[] { Lang.T("Не удалось: ") + err }); Load(); });
            };
            stack.Children.Add(btn);
            // Styling is applied every time the banner is shown, using the warning color at alpha
            // 26 for the fill.
            _returnedBanner.Background = Theme.Alpha(Theme.WarnColor, 26);
            _returnedBanner.BorderBrush = Theme.Warn;
            _returnedBanner.BorderThickness = new Thickness(1);
            _returnedBanner.CornerRadius = new CornerRadius(12);
            _returnedBanner.Padding = new Thickness(16, 14, 16, 14);
            _returnedBanner.Child = stack;
            _returnedBanner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Builds a colored bar from Accent.For(cat) beside the translated category name in upper
        /// case.
        /// </summary>
        FrameworkElement CategoryHeader(string cat)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 18, 0, 10) };
            p.Children.Add(new Border
            {
                Width = 3, Height = 16, Background = Accent.For(cat), CornerRadius = new CornerRadius(2),
                Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center
            });
            p.Children.Add(new TextBlock
            {
                Text = Lang.T(cat).ToUpperInvariant(), FontFamily = Theme.Font, FontSize = 12,
                FontWeight = FontWeights.Bold, Foreground = Theme.Muted,
                VerticalAlignment = VerticalAlignment.Center
            });
            return p;
        }

        /// <summary>
        /// Builds one card. The left side shows the name, an optional pill, the description and the
        /// note. The right side shows the state pill and one control chosen by state, then by Id.
        /// </summary>
        FrameworkElement Row(TelemetryItem item, TState state)
        {
            Brush accent = Accent.For(item.Category);
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var label = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock
            {
                Text = Lang.T(item.Name), FontFamily = Theme.Font, FontSize = 14, FontWeight = FontWeights.Medium,
                Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center
            });
            // Optional items get a warning pill; they are also the ones DisableAllSafe skips.
            if (item.Optional)
            {
                var opt = UI.Pill("опционально", Theme.Warn);
                opt.Margin = new Thickness(8, 0, 0, 0);
                nameRow.Children.Add(opt);
            }
            label.Children.Add(nameRow);
            label.Children.Add(new TextBlock
            {
                Text = Lang.T(item.Sends), FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
            });
            if (!string.IsNullOrEmpty(item.Note))
            {
                label.Children.Add(new TextBlock
                {
                    Text = Lang.T(item.Note), FontFamily = Theme.Font, FontSize = 11, Foreground = Theme.Dim,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
                });
            }
            Grid.SetColumn(label, 0);
            grid.Children.Add(label);

            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Kept so the pill can refresh in place without re-running the whole list.
            ContentControl pillHost = new ContentControl
            {
                Content = UI.StatePill(state), Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            right.Children.Add(pillHost);
            // Absent is checked before the Id test, so an absent program shows the dash rather
            // than the delete button.
            if (state == TState.Absent)
            {
                // Nothing on this machine to act on: say so instead of a dead control.
                right.Children.Add(new TextBlock
                {
                    Text = "—", FontFamily = Theme.Font, FontSize = 16, Foreground = Theme.Dim,
                    VerticalAlignment = VerticalAlignment.Center, Width = 48, TextAlignment = TextAlignment.Center
                });
            }
            else if (item.Id == "intel-icip" || item.Id == "amd-uep")
            {
                // This is an installed program: it is removed only in the Программы-
                // невидимки module — one flow, not two divergent remove paths.
                var rm = Theme.Btn("Удалить", "danger", null);
                rm.Click += delegate { MessageNav(item.Name); };
                right.Children.Add(rm);
            }
            else
            {
                // The switch is on when the source is Off, so turning it on asks for Disable and
                // turning it off asks for Enable.
                var tog = new ToggleSwitch(accent)
                {
                    IsOn = state == TState.Off,
                    VerticalAlignment = VerticalAlignment.Center
                };
                tog.Toggled += delegate { ApplyToggle(item, tog, pillHost); };
                right.Children.Add(tog);
            }
            Grid.SetColumn(right, 1);
            grid.Children.Add(right);

            var rowBox = new Border
            {
                Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12), Padding = new Thickness(16, 13, 16, 13)
            };
            rowBox.Child = grid;
            return rowBox;
        }

        /// <summary>
        /// Only informs the user: it names the program and points to the other module; nothing is
        /// removed here.
        /// </summary>
        void MessageNav(string programName)
        {
            // Cross-module navigation: point at where this is actually done.
            Dialogs.Info(_owner, "Удаление программы", new[]
            {
                Lang.T(programName) + Lang.T(" — это установленная программа."),
                "Откройте раздел «Программы-невидимки» и удалите её оттуда, либо через «Программы и компоненты» Windows."
            });
        }

        /// <summary>
        /// Reads the new switch position as the requested action and runs Disable or Enable in the
        /// work delegate. It always reads item.State() back, so the UI follows the real state
        /// rather than the request.
        /// </summary>
        void ApplyToggle(TelemetryItem item, ToggleSwitch tog, ContentControl pillHost)
        {
            bool turnOff = tog.IsOn;
            // Spinner on the switch only; the pill stays until the operation finishes.
            tog.Busy = true;
            Async.Run(() =>
            {
                bool ok = turnOff ? item.Disable() : item.Enable();
                if (ok)
                {
                    // Enforce's record changes only on success: Remember after a disable, Forget
                    // after an enable.
                    if (turnOff) Enforce.Remember(item.Id); else Enforce.Forget(item.Id);
                }
                TState after = item.State();
                // Failure lines are gathered only for a failed disable; a failed enable falls back
                // to the generic message below.
                string[] why = (!ok && turnOff) ? Enforce.FailureLines(new[] { item }) : null;
                return System.Tuple.Create(ok, after, why);
            }, this, r =>
            {
                tog.Busy = false;
                TState after = r.Item2;
                // Updating the cache keeps a later RenderList, for example from the search box,
                // consistent with this row. The summary and banner stay unchanged until the next
                // Load.
                if (_states != null) _states[item.Id] = after;
                // Example: a disable is requested but State() still reports Active, so the switch
                // flips back off and the pill shows Active.
                tog.IsOn = after == TState.Off;
                // Refresh the pill in place.
                pillHost.Content = UI.StatePill(after);
                if (!r.Item1) Dialogs.Info(_owner, item.Name, r.Item3
                    ?? new[] { Ops.IsAdmin() ? "Операция выполнена частично: Windows отклонила часть изменений." : "Операция выполнена частично. Возможно, нужны права администратора." });
            }, delegate(string err)
            {
                tog.Busy = false;
                // On an error the switch returns to its previous position; the pill and cached
                // state are left as they were.
                tog.IsOn = !turnOff;
                Dialogs.Info(_owner, item.Name, new[] { "Операция не выполнена: " + err });
            });
        }

        /// <summary>
        /// After confirmation, walks all cached items, skipping optional ones and any whose current
        /// State() is not Active. Each Disable runs inside a try, so an exception counts as one
        /// failure and the loop continues.
        /// </summary>
        void DisableAllSafe()
        {
            if (_items == null) return;
            if (!Dialogs.Confirm(_owner, "Отключить всю безопасную телеметрию",
                "Будут отключены все источники сбора данных, кроме помеченных «опционально» (Intel DSA, отправка образцов Defender). Действие обратимо. Продолжить?",
                "Продолжить", false))
                return;
            Async.Run(() =>
            {
                int ok = 0;
                var failed = new List<string>();
                foreach (TelemetryItem i in _items)
                {
                    // State is queried live, not from _states, so items changed since the last
                    // scan are judged by their current status.
                    if (i.Optional || i.State() != TState.Active) continue;
                    bool done; try { done = i.Disable(); } catch { done = false; }
                    // Successes are remembered with Enforce. Failures are collected by their
                    // untranslated name and translated only when listed.
                    if (done) { Enforce.Remember(i.Id); ok++; } else failed.Add(i.Name);
                }
                // Logs one entry for the whole run, successful only when nothing failed.
                Diag.Action("массовое отключение телеметрии", failed.Count == 0, "отключено " + ok + ", не поддалось " + failed.Count);
                return System.Tuple.Create(ok, failed);
            }, this, r =>
            {
                // Load starts before the dialog, so the list is refreshed from a new scan.
                Load();
                // Example: 5 disabled and 2 failed gives "5 из 7". Skipped optional or inactive
                // items are not part of the total.
                var lines = new List<string> { Lang.T("Отключено источников: ") + r.Item1 + Lang.T(" из ") + (r.Item1 + r.Item2.Count) + "." };
                if (r.Item2.Count > 0)
                {
                    lines.Add(""); lines.Add(Lang.T("Не удалось отключить (возможно, защищено системой или политикой домена):"));
                    foreach (string n in r.Item2) lines.Add("• " + Lang.T(n));
                }
                else { lines.Add(Lang.T("Всё, что можно отключить безопасно, отключено.")); }
                lines.Add(""); lines.Add(Lang.T("Вернуть всё как было можно на «Обзоре» — карточка «Что изменено»."));
                Dialogs.Info(_owner, "Отключение телеметрии", lines.ToArray());
            }, delegate(string err) { Load(); Dialogs.Info(_owner, "Отключение телеметрии", new[] { Lang.T("Не выполнено: ") + err }); });
        }
    }
}
