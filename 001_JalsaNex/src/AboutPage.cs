/*
 * Builds the "about" page as a scrolling column of four cards: the product description, updates,
 * interface language and the release changelog. The update card drives the update flow. Its button
 * runs CheckUpdates, which hands a found update to Install; Install tries a delta patch first,
 * falls back to a full download, then shuts the application down or resets the button through
 * FinishUpdate. The static updateRunning flag is shared by every instance of the page, so only one
 * check or install runs at a time. The auto-update switch keeps itself in step with AutoUpdate by
 * reloading its state whenever that class raises Changed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalsaNex;

internal class AboutPage : Grid
{
    /// <summary>
    /// 0 means idle and 1 means a check or install is in progress. It is static, so a second
    /// AboutPage sees a run started from the first. CheckUpdates sets it through
    /// Interlocked.CompareExchange, and FinishUpdate or the check's error handler clears it.
    /// Branches that end in Application.Current.Shutdown leave it set.
    /// </summary>
    private static int updateRunning;
    private readonly Window _owner;
    /// <summary>
    /// Single status line under the update button. The check, the download progress, the install
    /// phases and any error all overwrite its text.
    /// </summary>
    private readonly TextBlock _updStatus = new()
    {
        FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Dim, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };

    /// <summary>
    /// The owner window is kept only as the parent for the language-switch dialogs.
    /// </summary>
    public AboutPage(Window owner)
    {
        _owner = owner;
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(UI.PageTitle("О программе"));

        var card = new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(26),
            Margin = new Thickness(0, 8, 0, 0)
        };
        var cs = new StackPanel();
        cs.Children.Add(Brand.Mark(24, Theme.Ink));
        cs.Children.Add(new TextBlock
        {
            Text = "NORRORIO Privacy", FontFamily = Theme.Font, FontSize = 20,
            FontWeight = FontWeights.Bold, Foreground = Theme.Ink,
            Margin = new Thickness(0, 14, 0, 2)
        });
        cs.Children.Add(new TextBlock
        {
            Text = Lang.T("Контроль телеметрии и приватности · NormeNia"), FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted,
            Margin = new Thickness(0, 0, 0, 16)
        });
        // Each bullet passes through Lang.T, so it appears in the active interface language.
        foreach (string line in new[] {
            "Монитор телеметрии — отключает сбор данных Windows, Intel и Office, обратимо.",
            "Программы-невидимки — находит и удаляет скрытые установки.",
            "Защищённый контейнер — отрезает программе сеть, камеру, микрофон и геолокацию.",
            "Работает локально; в сеть — только проверка обновлений."
        })
            cs.Children.Add(new TextBlock
            {
                Text = "•  " + Lang.T(line), FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8),
                LineHeight = 19
            });
        card.Child = cs;
        root.Children.Add(card);

        // Cards stack in this order: description, updates, language, changelog.
        root.Children.Add(BuildUpdateCard());
        root.Children.Add(BuildLanguageCard());
        root.Children.Add(BuildChangelogCard());
        Children.Add(UI.Scroll(root));
    }

    /// <summary>
    /// Shows the first changelog entry openly and puts the others in a collapsed panel behind a
    /// toggle button.
    /// </summary>
    private FrameworkElement BuildChangelogCard()
    {
        var card = new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(26),
            Margin = new Thickness(0, 14, 0, 0)
        };
        var cs = new StackPanel();
        cs.Children.Add(new TextBlock
        {
            Text = Lang.T("ЖУРНАЛ ИЗМЕНЕНИЙ"), FontFamily = Theme.Font, FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Theme.Dim, Margin = new Thickness(0, 0, 0, 12)
        });

        // The installed version is formatted with three components, e.g. "1.4.2", so it can be
        // compared as a string with each note's Version.
        string current = Updater.CurrentVersion().ToString(3);
        List<ReleaseNote> all = Changelog.All();
        var rest = new StackPanel { Visibility = Visibility.Collapsed };
        // Entry 0 goes straight into the card, and entries 1 and later go into the hidden "rest"
        // panel. With a single entry the panel stays empty.
        for (int i = 0; i < all.Count; i++)
        {
            var block = ReleaseBlock(all[i], all[i].Version == current, first: i == 0);
            if (i == 0) cs.Children.Add(block);
            else rest.Children.Add(block);
        }

        // The "previous versions" button is added only when there are older entries to reveal.
        if (rest.Children.Count > 0)
        {
            var more = Theme.Btn("Предыдущие версии", "ghost", null);
            more.HorizontalAlignment = HorizontalAlignment.Left;
            more.Margin = new Thickness(0, 10, 0, 0);
            // Each click flips the panel between collapsed and visible and swaps the label. When
            // the panel is visible the label reads "Свернуть", and when collapsed it reads
            // "Предыдущие версии".
            more.Click += (s, e) =>
            {
                bool showing = rest.Visibility == Visibility.Visible;
                rest.Visibility = showing ? Visibility.Collapsed : Visibility.Visible;
                more.Content = Lang.T(showing ? "Предыдущие версии" : "Свернуть");
            };
            cs.Children.Add(more);
            cs.Children.Add(rest);
        }

        card.Child = cs;
        return card;
    }

    /// <summary>
    /// Renders one release as a header row (version, an optional "installed" pill, date), an
    /// optional summary, and one dotted row per change. Only the first block gets no top margin, so
    /// the blocks after it are spaced 18 apart.
    /// </summary>
    private FrameworkElement ReleaseBlock(ReleaseNote rel, bool isCurrent, bool first)
    {
        var sp = new StackPanel { Margin = new Thickness(0, first ? 0 : 18, 0, 0) };

        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 2) };
        head.Children.Add(new TextBlock
        {
            Text = Lang.T("Версия ") + rel.Version, FontFamily = Theme.Font, FontSize = 14.5, FontWeight = FontWeights.Bold,
            Foreground = Theme.Ink, VerticalAlignment = VerticalAlignment.Center
        });
        // The pill appears only on the note whose version string equals the running version.
        if (isCurrent)
        {
            var pill = UI.Pill("установлена", Theme.Mint, null);
            pill.Margin = new Thickness(10, 0, 0, 0);
            pill.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(pill);
        }
        head.Children.Add(new TextBlock
        {
            Text = rel.Date, FontFamily = Theme.Font, FontSize = 11.5, Foreground = Theme.Dim,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0)
        });
        sp.Children.Add(head);

        // A null or empty summary adds no line at all, so no blank gap is left.
        if (!string.IsNullOrEmpty(rel.Summary))
            sp.Children.Add(new TextBlock
            {
                Text = rel.Summary, FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8)
            });

        // The dot is docked left and the text fills the rest of the row, so wrapped lines stay
        // indented past the dot.
        foreach (string c in rel.Changes)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var dot = new Border
            {
                Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Background = Theme.Line,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 10, 0)
            };
            DockPanel.SetDock(dot, Dock.Left);
            row.Children.Add(dot);
            row.Children.Add(new TextBlock
            {
                Text = c, FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted,
                TextWrapping = TextWrapping.Wrap, LineHeight = 18
            });
            sp.Children.Add(row);
        }
        return sp;
    }

    /// <summary>
    /// One button that saves the other language after confirmation and restarts the application so
    /// the new language takes effect.
    /// </summary>
    private FrameworkElement BuildLanguageCard()
    {
        var card = new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(26),
            Margin = new Thickness(0, 14, 0, 0)
        };
        var cs = new StackPanel();
        cs.Children.Add(new TextBlock
        {
            Text = "ЯЗЫК / LANGUAGE", FontFamily = Theme.Font, FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Theme.Dim, Margin = new Thickness(0, 0, 0, 12)
        });
        var toggle = Theme.Btn("Switch to English", "ghost", null);
        toggle.HorizontalAlignment = HorizontalAlignment.Left;
        toggle.Click += (s, e) =>
        {
            if (!Dialogs.Confirm(_owner, "ЯЗЫК / LANGUAGE",
                "Interface language: Russian. Switch to English and restart?", "Switch to English", false))
                return;
            // Lang.Set returns false when the setting cannot be saved. In that case an info dialog
            // is shown and the application keeps running unchanged.
            if (!Lang.Set(Lang.En ? "ru" : "en"))
            {
                Dialogs.Info(_owner, "ЯЗЫК / LANGUAGE", "Не удалось сохранить настройку языка.");
                return;
            }
            // A new instance is started first and then this one shuts down.
            Updater.RelaunchSelf();
            Application.Current.Shutdown();
        };
        cs.Children.Add(toggle);
        card.Child = cs;
        return card;
    }

    /// <summary>
    /// Builds the manual update button with its status line, plus the auto-update switch with a
    /// status line that hides itself when empty.
    /// </summary>
    private FrameworkElement BuildUpdateCard()
    {
        var card = new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16), Padding = new Thickness(26),
            Margin = new Thickness(0, 14, 0, 0)
        };
        var cs = new StackPanel();
        cs.Children.Add(new TextBlock
        {
            Text = Lang.T("ОБНОВЛЕНИЯ"), FontFamily = Theme.Font, FontSize = 11, FontWeight = FontWeights.Bold,
            Foreground = Theme.Dim, Margin = new Thickness(0, 0, 0, 6)
        });
        cs.Children.Add(new TextBlock
        {
            Text = Lang.T("Текущая версия: ") + Updater.CurrentVersion().ToString(3) + Lang.T("."), FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        });
        var btn = Theme.Btn("Обновить", "primary", null);
        btn.HorizontalAlignment = HorizontalAlignment.Left;
        // The button itself is passed along so the check can disable it and FinishUpdate can
        // re-enable it.
        btn.Click += (s, e) => CheckUpdates(btn);
        cs.Children.Add(btn);
        cs.Children.Add(_updStatus);

        var autoRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 18, 0, 0) };
        // The switch starts from the saved auto-update setting. refresh sets it again from a fresh
        // load.
        var tog = new ToggleSwitch(Theme.Accent) { IsOn = AutoUpdate.Load().Enabled,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0) };
        DockPanel.SetDock(tog, Dock.Right);
        autoRow.Children.Add(tog);
        var autoText = new StackPanel();
        autoText.Children.Add(new TextBlock
        {
            Text = Lang.T("Автообновление"), FontFamily = Theme.Font, FontSize = 13.5,
            FontWeight = FontWeights.Medium, Foreground = Theme.Ink
        });
        autoText.Children.Add(new TextBlock
        {
            Text = Lang.T("Новая версия ставится при следующем запуске."), FontFamily = Theme.Font,
            FontSize = 12, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0)
        });
        autoRow.Children.Add(autoText);
        cs.Children.Add(autoRow);

        var autoLine = new TextBlock
        {
            FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Dim,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
        };
        // Reloads the auto-update state and pushes both the switch position and the status line
        // from it. It runs at build time, on Loaded, after a toggle and on each
        // AutoUpdate.Changed.
        Action refresh = () =>
        {
            var st = AutoUpdate.Load();
            tog.IsOn = st.Enabled;
            string line = AutoUpdate.StatusLine(st, Updater.CurrentVersion(), DateTime.Now);
            autoLine.Text = line;
            // An empty status line is collapsed so it takes no space.
            autoLine.Visibility = line.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        refresh();
        cs.Children.Add(autoLine);
        AutomationProperties.SetAutomationId(tog, "AutoUpdateSwitch");
        AutomationProperties.SetName(tog, Lang.T("Автообновление"));
        AutomationProperties.SetAutomationId(autoLine, "AutoUpdateStatus");

        // AutoUpdate.SetEnabled returns a warning string or null. refresh runs first, and then a
        // warning replaces the status text. Without a warning, turning the switch on shows
        // "Проверка…".
        tog.Toggled += (s, e) =>
        {
            string? warn = AutoUpdate.SetEnabled(tog.IsOn);
            refresh();
            if (warn != null) autoLine.Text = warn;
            else if (tog.IsOn) autoLine.Text = Lang.T("Проверка…");
            autoLine.Visibility = autoLine.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        // The handler goes through Dispatcher.BeginInvoke, so refresh runs on this page's
        // dispatcher whatever thread raises Changed.
        Action changed = () => Dispatcher.BeginInvoke(refresh);
        // Unsubscribing before subscribing keeps a single handler even when Loaded fires again
        // after the card is reattached, and the immediate refresh picks up changes made while it
        // was unloaded.
        card.Loaded += (s, e) => { AutoUpdate.Changed -= changed; AutoUpdate.Changed += changed; refresh(); };
        // AutoUpdate.Changed is reached through the type, so its delegate would keep this card
        // referenced. Removing the handler on Unloaded releases it.
        card.Unloaded += (s, e) => AutoUpdate.Changed -= changed;

        card.Child = cs;
        return card;
    }

    /// <summary>
    /// Claims the shared flag, disables the button and runs Updater.Check off the calling thread. A
    /// found update goes on to Install, while no update or an error releases the flag and the
    /// button again.
    /// </summary>
    private void CheckUpdates(System.Windows.Controls.Primitives.ButtonBase btn)
    {
        // Swapping 0 for 1 atomically lets exactly one caller through. Anyone else only gets the
        // "already running" message and leaves the button state as it is.
        if (Interlocked.CompareExchange(ref updateRunning, 1, 0) != 0)
        {
            _updStatus.Text = Lang.T("Обновление уже выполняется.");
            return;
        }
        btn.IsEnabled = false;
        _updStatus.Text = Lang.T("Проверка…");
        Async.Run(() =>
        {
            // The out error and the result are packed into a tuple because the worker delegate can
            // return only one value.
            var info = Updater.Check(out string? err);
            return Tuple.Create(info, err);
        }, this, r =>
        {
            var upd = r.Item1;
            // Check's message, which may be null, is shown first. If an update was found, Install
            // overwrites it immediately with the download text.
            _updStatus.Text = r.Item2;
            // No update found means the run is over: the flag is cleared and the button
            // re-enabled.
            if (upd == null) { FinishUpdate(btn); return; }
            Install(upd, btn);
        }, err =>
        {
            // If the check throws, the same release as FinishUpdate is done inline and the error
            // is appended to the status line.
            btn.IsEnabled = true;
            Interlocked.Exchange(ref updateRunning, 0);
            _updStatus.Text = Lang.T("Проверка не удалась: ") + err;
        });
    }

    /// <summary>
    /// Releases both the button and the shared flag. The two must go together or the page stays
    /// stuck in "running".
    /// </summary>
    private void FinishUpdate(System.Windows.Controls.Primitives.ButtonBase btn)
    {
        btn.IsEnabled = true;
        Interlocked.Exchange(ref updateRunning, 0);
    }

    /// <summary>
    /// Downloads and applies the update off the UI thread and reports progress and phase text back
    /// to the status line. The worker returns a tag and an error: "delta" for a patch that replaced
    /// files, "uptodate" for a patch that had nothing left to replace, and "full" with the full
    /// installer's error, where null means success.
    /// </summary>
    private void Install(UpdateInfo upd, System.Windows.Controls.Primitives.ButtonBase btn)
    {
        _updStatus.Text = Lang.T("Загрузка ") + upd.Version.ToString(3) + "…";
        int lastPercent = -1;
        // Starting at minus 1 MiB lets the very first unknown-size report through: at got = 0, 0 -
        // (-1048576) = 1048576, which is not below 1 MiB.
        long lastBytes = -1024 * 1024;
        Action<long, long?> progress = (got, total) =>
        {
            // A null or non-positive total gives -1, meaning "size unknown". Otherwise got = 50
            // and total = 200 give 25.
            int percent = total is > 0 ? (int)(got * 100 / total.Value) : -1;
            // With a known size, only a change in whole percent updates the text. With an unknown
            // size, the text updates only after at least 1 MiB more has arrived since the last
            // shown value.
            if (percent >= 0 ? percent == lastPercent : got - lastBytes < 1024 * 1024) return;
            lastPercent = percent;
            lastBytes = got;
            string text = Lang.T("Загружаем обновление…") + " " +
                          (percent >= 0 ? percent + "%" : (got / 1024) + " KB");
            // Progress comes from the worker, so the text is set through the page's Dispatcher.
            Dispatcher.BeginInvoke((Action)(() => _updStatus.Text = text));
        };
        // Phase messages from the updater are shown verbatim through the same dispatcher route.
        Action<string> phase = text =>
            Dispatcher.BeginInvoke((Action)(() => _updStatus.Text = text));
        Async.Run(() =>
        {
            // A delta that fails (non-null error) falls through to the full download below instead
            // of ending the run.
            if (upd.HasDelta)
            {
                string? error = Updater.DownloadAndApplyDelta(upd, out bool filesReplaced, progress, phase);
                if (error == null)
                    return Tuple.Create(filesReplaced ? "delta" : "uptodate", (string?)null);
            }
            // Reached when there is no delta or the delta failed. Item2 carries
            // DownloadAndLaunch's error, or null on success.
            return Tuple.Create("full", Updater.DownloadAndLaunch(upd, progress, phase));
        }, this, r =>
        {
            // This branch shuts down without calling RelaunchSelf here, unlike the "uptodate"
            // branch below.
            if (r.Item1 == "delta")
            {
                _updStatus.Text = Lang.T("Обновление применено, перезапуск…");
                Application.Current.Shutdown();
            }
            else if (r.Item1 == "uptodate")
            {
                // Nothing was replaced, so the application restarts itself explicitly before
                // shutting down.
                _updStatus.Text = Lang.T("Файлы обновления проверены. Перезапуск…");
                Updater.RelaunchSelf();
                Application.Current.Shutdown();
            }
            else if (r.Item2 != null)
            {
                // The full install failed: its message stays visible and the button and flag are
                // released for another try.
                _updStatus.Text = r.Item2;
                FinishUpdate(btn);
            }
            else
            {
                // The full installer was launched successfully, so this instance exits.
                _updStatus.Text = Lang.T("Обновление устанавливается…");
                Application.Current.Shutdown();
            }
        }, err =>
        {
            // An exception from the worker releases the button and flag, so the user can retry.
            _updStatus.Text = Lang.T("Обновление не удалось: ") + err;
            FinishUpdate(btn);
        });
    }
}
