/*
 * Silent in-place update. UpdateFlow reads the state of the existing installation, and
 * UpdateWindow reinstalls over it with the same choices. The window takes the folder from the
 * uninstall registry entry and notes whether the program was running. On load it checks for the
 * desktop shortcut and the autostart task, then runs Installer.Install on a worker thread. When
 * the worker ends, Done uses the error, the recovery flag and a saved state file to decide whether
 * to restart the program, and it closes the window only on success.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace JalsaNex;

/// <summary>
/// Сведения о прежней установке для обновления поверх неё.
/// </summary>
internal static class UpdateFlow
{
    /// <summary>Папка прежней установки, если её exe на месте; иначе null.</summary>
    public static string? FindExistingInstall()
    {
        // Reads InstallLocation from the 64-bit view of the HKLM uninstall key and trims trailing
        // backslashes. A missing key, an empty value, a missing exe or any exception all give
        // null.
        try
        {
            using RegistryKey hklm = RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? key = hklm.OpenSubKey(SetupInfo.UninstallKey, false);
            if (key == null) return null;
            string d = (key.GetValue("InstallLocation") as string ?? "").Trim().TrimEnd('\\');
            if (d.Length == 0) return null;
            return File.Exists(Path.Combine(d, SetupInfo.ExeName)) ? d : null;
        }
        catch { return null; }
    }

    public static bool HasDesktopShortcut()
    {
        try
        {
            return File.Exists(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                SetupInfo.ShortcutName));
        }
        catch { return false; }
    }

    public static bool HasAutostart()
    {
        // Autostart counts as present when schtasks can query the task by its name.
        return Ops.Run("schtasks.exe",
            "/Query /TN \"" + SetupInfo.TaskName + "\"", 15000).Ok;
    }

    public static bool AppWasRunning()
    {
        // Matches any process named after the exe without its extension.
        try { return Process.GetProcessesByName("JalsaNex").Length > 0; }
        catch { return false; }
    }
}

/// <summary>Окно обновления: прогресс без вопросов «удалить?», программа встаёт сама.</summary>
internal class UpdateWindow : Window
{
    readonly Border _barFill;
    readonly TextBlock _status;
    readonly TextBlock _title;
    /// <summary>
    /// Whether the program was running before the update; captured in the constructor, before any
    /// install work.
    /// </summary>
    readonly bool _relaunch;
    string _dir;
    string? _error;
    /// <summary>
    /// Written on the worker thread and read in Done after the continuation has handed over to the
    /// UI thread.
    /// </summary>
    bool _recovered;
    /// <summary>
    /// Stays false until Done runs, so the window cannot be closed during the update.
    /// </summary>
    bool _done;

    public UpdateWindow()
    {
        // Relies on Main having found an install before it opened this window.
        _dir = UpdateFlow.FindExistingInstall()!;
        _relaunch = UpdateFlow.AppWasRunning();
        Title = "Обновление NORRORIO Privacy"; Icon = Brand.WindowIcon();
        Width = 480; SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Theme.Bg;

        var panel = new StackPanel { Margin = new Thickness(30, 28, 30, 24) };
        panel.Children.Add(Brand.Mark(22, Theme.Ink));
        _title = new TextBlock
        {
            Text = "Обновление до версии " + SetupInfo.Version, FontFamily = Theme.Font,
            FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Theme.Ink,
            Margin = new Thickness(0, 16, 0, 6), TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(_title);
        panel.Children.Add(new TextBlock
        {
            Text = "Настройки сохранятся.",
            FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap
        });
        var bar = new Border
        {
            Height = 8, Background = Theme.Bg3, CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 18, 0, 10)
        };
        _barFill = new Border
        {
            Height = 8, Width = 0, Background = Theme.Mint, CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        bar.Child = _barFill;
        panel.Children.Add(bar);
        _status = new TextBlock
        {
            Text = "Подготовка…", FontFamily = Theme.Font, FontSize = 12, Foreground = Theme.Dim
        };
        panel.Children.Add(_status);
        Content = panel;

        SourceInitialized += (_, _) => Brand.ApplyDarkTitleBar(this);
        // The update starts only once the window has loaded.
        Loaded += (_, _) => Start();
        Closing += (_, e) => e.Cancel = !_done; // пока идёт обновление, окно не закрывается
    }

    void SetProgress(double pct, string? text)
    {
        Dispatcher.Invoke(() =>
        {
            // 420 px equals the 480 width less the two 30 px side margins; 0.5 gives 210.
            _barFill.Width = Math.Max(0, Math.Min(1, pct)) * 420;
            if (text != null) _status.Text = text;
        });
    }

    void Start()
    {
        // The current shortcut and autostart state are read on the UI thread before the worker
        // starts, and passed to Install so the update keeps them as they were.
        bool desktop = UpdateFlow.HasDesktopShortcut();
        bool autostart = UpdateFlow.HasAutostart();
        _ = Task.Run(() =>
        {
            try
            {
                Installer.Install(_dir, desktop, autostart, SetProgress);
                return null;
            }
            catch (UpdateRecoveryException e)
            {
                // Recovered tells whether the old install was restored; it picks the message,
                // which then goes through Lang.T.
                _recovered = e.Recovered;
                return Lang.T(e.Recovered
                    ? "Обновление отменено. Прежние файлы и запуск проверены."
                    : "Обновление не завершено. Восстановление не подтверждено; резервные файлы сохранены.");
            }
            catch (Exception e) { return e.Message; }
        }).ContinueWith(t =>
        {
            _error = t.Result;
            Dispatcher.Invoke(Done);
        });
    }

    void Done()
    {
        // Set first, so both the Close below and a later user close are allowed.
        _done = true;
        bool relaunch = _relaunch;
        try
        {
            // The state file is read only if it exists, is at most 16 KiB and is not a reparse
            // point; UpdateRelaunchPolicy then decides from the original flag, the file text and
            // this version. Any failure keeps the flag captured at start.
            string? state = Backup.SecuredSubdirOrNull("updates", "auto");
            if (state != null)
            {
                var item = new FileInfo(Path.Combine(state, "state.txt"));
                if (item.Exists && item.Length <= 16 * 1024 &&
                    (item.Attributes & FileAttributes.ReparsePoint) == 0)
                    relaunch = UpdateRelaunchPolicy.ShouldRelaunch(
                        _relaunch, File.ReadAllText(item.FullName), SetupInfo.Version);
            }
        }
        catch { }
        // On failure the window stays open and shows the error in red; the program restarts only
        // if the old files were recovered and a relaunch is due.
        if (!string.IsNullOrEmpty(_error))
        {
            _title.Text = "Обновление не завершено";
            _status.Text = _error;
            _status.Foreground = Theme.Danger;
            // Не оставить пользователя без программы после сорванной установки.
            if (_recovered && relaunch)
                try { Process.Start(new ProcessStartInfo(Path.Combine(_dir, SetupInfo.ExeName)) { UseShellExecute = true }); }
                catch { }
            return;
        }
        // On success the program restarts only when relaunch is set, and then the window closes.
        if (relaunch)
            try { Process.Start(new ProcessStartInfo(Path.Combine(_dir, SetupInfo.ExeName)) { UseShellExecute = true }); }
            catch { }
        Close();
    }
}
