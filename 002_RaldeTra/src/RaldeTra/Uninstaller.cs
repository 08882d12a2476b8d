/*
 * Removes the installed program from the machine and shows a window that drives that removal.
 * Uninstaller.Run finds the install folder, refuses protected folders, then runs a fixed sequence
 * of steps. Each step reports a progress share, is logged through Diag and adds its name to a
 * failure list when it returns false or throws. The folder goes last: everything except the
 * running executable is deleted directly, and a PowerShell process removes the rest after this
 * process exits. UninstallWindow runs Run on a worker thread, passes progress back through the
 * Dispatcher, and refuses to close while its button row is empty.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace JalsaNex;

/// <summary>
/// Удаление: программа, приложения в контейнере, автозапуск, ярлыки,
/// запись в «Программах и компонентах» и папка установки. Каждый шаг — в Diag.
/// </summary>
internal static class Uninstaller
{
    /// <summary>
    /// The same Run key path is cleared under both HKLM and HKCU.
    /// </summary>
    const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>progress == null — тихий режим (/uninstall /silent). Возвращает null или то, что не удалось.</summary>
    public static string? Run(Action<double, string?>? progress)
    {
        string self = Environment.ProcessPath!;
        string here = Path.GetDirectoryName(self)!;
        // When no install is recorded, the uninstaller's own folder is used, but only if the main
        // executable sits beside it; otherwise the folder step is skipped.
        string? dir = UpdateFlow.FindExistingInstall()
            ?? (File.Exists(Path.Combine(here, SetupInfo.ExeName)) ? here : null);
        // Папка стирается целиком: системную не трогаем, что бы ни стояло в реестре (см. PathGuard).
        if (dir != null && PathGuard.IsProtected(dir))
        {
            Diag.Action("удаление: папка " + dir, false, "системная папка, удаление отменено");
            return "Папка установки — системная (" + dir + "), удалять её нельзя.";
        }

        var failed = new List<string>();
        // Failures do not stop the sequence: an exception is logged, counted as false, and the
        // next step still runs.
        void Step(double share, string what, Func<bool> act)
        {
            progress?.Invoke(share, what + "…");
            bool ok;
            try { ok = act(); }
            catch (Exception e) { Diag.Error("удаление: " + what, e); ok = false; }
            Diag.Action("удаление: " + what, ok);
            if (!ok) failed.Add(what);
        }

        Step(0.05, "Завершение программы", () =>
        {
            // Every process with this name is killed and waited on for up to 10 seconds each,
            // before the install folder is deleted at the end.
            foreach (var p in Process.GetProcessesByName("JalsaNex")) { p.Kill(); p.WaitForExit(10000); }
            return true;
        });
        Step(0.2, "Выпуск приложений из контейнера", () =>
        {
            foreach (var app in Sandbox.List()) Sandbox.Release(app.ExePath);
            return true;
        });
        Step(0.35, "Удаление профилей AppContainer", () => { AppContainerLaunch.CleanupAll(); return true; });
        Step(0.5, "Удаление задачи автозапуска", Installer.RemoveAutostart);
        Step(0.6, "Удаление записи автозапуска",
            () => Ops.DeleteValue("HKLM", RunKey, SetupInfo.RunValue) & Ops.DeleteValue("HKCU", RunKey, SetupInfo.RunValue));
        Step(0.7, "Удаление ярлыков", () => { Installer.RemoveShortcuts(); return true; });
        Step(0.8, "Удаление записи в «Программах и компонентах»", () => Ops.DeleteKeyTree("HKLM", SetupInfo.UninstallKey));
        if (dir != null) Step(0.9, "Удаление папки установки", () => DeleteFolder(dir, self));
        progress?.Invoke(1, "Готово");
        // Null means every step succeeded; otherwise the failed step names are joined with "; ",
        // plus the log path.
        return failed.Count == 0 ? null : "Не удалось: " + string.Join("; ", failed) + ". Подробности — в журнале " + Diag.FilePath;
    }

    /// <summary>Стирает папку; свой uninstall.exe занят, пока мы работаем, — его вместе с папкой
    /// удаляет PowerShell, дождавшись нашего выхода.</summary>
    static bool DeleteFolder(string dir, string self)
    {
        foreach (string e in Directory.GetFileSystemEntries(dir))
        {
            // Subfolders go recursively; the running uninstaller is skipped because its file is in
            // use.
            if (Directory.Exists(e)) Directory.Delete(e, true);
            else if (!string.Equals(e, self, StringComparison.OrdinalIgnoreCase)) File.Delete(e);
        }
        // The PowerShell command waits for this process to exit and then removes the whole folder,
        // including the skipped executable; the path's single quotes are doubled for the
        // PowerShell string.
        Process.Start(new ProcessStartInfo(Ops.SystemToolPath("powershell.exe")!,
            "-NoProfile -NonInteractive -Command \"Wait-Process -Id " + Environment.ProcessId +
            " -ErrorAction SilentlyContinue; Remove-Item -LiteralPath '" + dir.Replace("'", "''") + "' -Recurse -Force\"")
        {
            // Рабочая папка вне удаляемой, иначе Windows её не отдаст.
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath()
        });
        // True here means the background removal was started; its outcome is not observed.
        return true;
    }
}

/// <summary>Окно удаления: вопрос, прогресс, итог.</summary>
internal class UninstallWindow : Window
{
    /// <summary>
    /// Hidden until removal starts; _barFill inside it grows to show progress.
    /// </summary>
    readonly Border _bar;
    readonly Border _barFill;
    readonly TextBlock _status;
    readonly TextBlock _title;
    /// <summary>
    /// Also serves as the state flag: an empty row means removal is running, and the Closing
    /// handler uses that to block closing.
    /// </summary>
    readonly StackPanel _buttons = new()
    {
        Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(0, 20, 0, 0)
    };

    public UninstallWindow()
    {
        Title = "Удаление NORRORIO Privacy"; Icon = Brand.WindowIcon();
        Width = 480; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Bg;

        var panel = new StackPanel { Margin = new Thickness(30, 28, 30, 24) };
        panel.Children.Add(Brand.Mark(22, Theme.Ink));
        _title = new TextBlock
        {
            Text = "Удалить NORRORIO Privacy?", FontFamily = Theme.Font,
            FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.Ink,
            Margin = new Thickness(0, 16, 0, 6), TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(_title);
        _bar = new Border
        {
            Height = 8, Background = Theme.Bg3, CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 12, 0, 10), Visibility = Visibility.Collapsed
        };
        _barFill = new Border
        {
            Height = 8, Width = 0, Background = Theme.Mint, CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        _bar.Child = _barFill;
        panel.Children.Add(_bar);
        _status = new TextBlock
        {
            Text = "Программа, её ярлыки и автозапуск будут удалены, приложения выйдут из защищённого контейнера.",
            FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted, TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(_status);
        panel.Children.Add(_buttons);
        Content = panel;

        SetButtons(("Отмена", "ghost", Close), ("Удалить", "primary", Start));
        SourceInitialized += (_, _) => Brand.ApplyDarkTitleBar(this);
        Closing += (_, e) => e.Cancel = _buttons.Children.Count == 0; // без кнопок идёт удаление: окно не закрывается
    }

    /// <summary>
    /// Rebuilds the row each time; calling it with no arguments empties the row and so locks the
    /// window open.
    /// </summary>
    void SetButtons(params (string Label, string Kind, Action Act)[] buttons)
    {
        _buttons.Children.Clear();
        foreach (var (label, kind, act) in buttons)
        {
            var b = Theme.Btn(label, kind);
            b.Margin = new Thickness(10, 0, 0, 0);
            b.MinWidth = 110;
            b.Click += (_, _) => act();
            _buttons.Children.Add(b);
        }
    }

    void SetProgress(double pct, string? text)
    {
        // Called from the worker thread, so the update is marshalled to the UI thread.
        Dispatcher.Invoke(() =>
        {
            // The share is clamped to 0..1 and scaled to 420 px, the 480 px window minus its 30 px
            // side margins; 0.35 gives 147 px.
            _barFill.Width = Math.Max(0, Math.Min(1, pct)) * 420;
            if (text != null) _status.Text = text;
        });
    }

    void Start()
    {
        SetButtons();
        _title.Text = "Удаление NORRORIO Privacy";
        _status.Text = "Подготовка…";
        _status.Foreground = Theme.Dim;
        _bar.Visibility = Visibility.Visible;
        // The result returns to the UI thread, where Done shows it.
        _ = Task.Run(() => Uninstaller.Run(SetProgress))
            .ContinueWith(t => Dispatcher.Invoke(() => Done(t.Result)));
    }

    void Done(string? error)
    {
        _title.Text = error == null ? "NORRORIO Privacy удалена" : "Удаление не завершено";
        _status.Text = error ?? "Программа удалена с компьютера.";
        if (error != null) _status.Foreground = Theme.Danger;
        // Putting a button back also makes the window closable again.
        SetButtons(("Закрыть", "primary", Close));
    }
}
