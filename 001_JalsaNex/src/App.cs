/*
 * Decides from the command line whether to run a headless mode or the normal interactive window.
 * The self-test and screenshot modes each build an App with explicit shutdown, queue window
 * creation on the dispatcher, and return an exit code through a local that the queued callback
 * sets. The report mode writes text without creating any window. The interactive path takes a
 * named mutex so that a second launch returns at once, then runs cleanup, diagnostics, language,
 * auto-update and theme setup in that order before running the main window. The mutex lives in a
 * static field and can be released and retaken around an elevated relaunch.
 */
using System;
using System.Linq;
using System.Threading;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JalsaNex;

/// <summary>
/// Application subclass used for the interactive run and for the off-screen self-test and
/// screenshot runs.
/// </summary>
internal class App : Application
{
    /// <summary>
    /// WPF windows and their dispatcher must be created on a single-threaded apartment thread.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        // The first self-test flag found ends the process with its code, so later flags such as
        // --shot are never reached; "--selftest-data" opens the "data" page instead of the
        // dashboard.
        foreach (var arg in Environment.GetCommandLineArgs())
        {
            if (string.Equals(arg, "--selftest", StringComparison.OrdinalIgnoreCase))
                Environment.Exit(SelfTest());
            else if (string.Equals(arg, "--selftest-data", StringComparison.OrdinalIgnoreCase))
                Environment.Exit(SelfTest("data"));
        }

        // --shot <png> [раздел] [WxH] [поиск] [опция]: снимок окна в PNG,
        // окно рендерится за пределами экрана.
        var argv = Environment.GetCommandLineArgs();
        for (int i = 0; i < argv.Length; i++)
        {
            if (!string.Equals(argv[i], "--shot", StringComparison.OrdinalIgnoreCase)) continue;
            // Arguments after --shot are positional: output path (default "shot.png"), section key
            // (default "dashboard"), then optional size, search text and option; any that are
            // missing keep their defaults.
            var outPath = i + 1 < argv.Length ? argv[i + 1] : "shot.png";
            var section = i + 2 < argv.Length ? argv[i + 2] : "dashboard";
            // Необязательный WxH после раздела: размер окна снимка (например 1280x720)
            if (i + 3 < argv.Length)
            {
                var sz = argv[i + 3].ToLowerInvariant().Split('x');
                // A size is accepted only if it splits into exactly two numbers with width at
                // least 400 and height at least 300, so "1280x720" gives 1280 by 720, while
                // "300x200" or "1280" leaves the 1120 by 740 defaults.
                if (sz.Length == 2 && double.TryParse(sz[0], out var sw) && double.TryParse(sz[1], out var sh)
                    && sw >= 400 && sh >= 300)
                { JalsaNex.MainWindow.ShotWidth = sw; JalsaNex.MainWindow.ShotHeight = sh; }
            }
            // Необязательный текст после размера: предвыбрать поиск в разделе
            if (i + 4 < argv.Length)
                JalsaNex.MainWindow.ShotQuery = argv[i + 4];
            // Необязательная опция раздела
            if (i + 5 < argv.Length)
                JalsaNex.MainWindow.ShotOption = argv[i + 5];
            // Exit ends the process here, so only the first --shot is processed.
            Environment.Exit(Shot(outPath, section));
        }

        // --report <файл>: текстовый отчёт без открытия окна.
        for (int i = 0; i < argv.Length - 1; i++)
        {
            if (string.Equals(argv[i], "--report", StringComparison.OrdinalIgnoreCase))
            {
                // Any failure while building or writing the report exits with code 2; success
                // exits with 0.
                try
                {
                    Lang.Init();
                    File.WriteAllText(argv[i + 1], DashboardPage.BuildReportText(), System.Text.Encoding.UTF8);
                    Environment.Exit(0);
                }
                catch { Environment.Exit(2); }
            }
        }

        // Один экземпляр: второй запуск молча выходит.
        var created = false;
        // Ownership is requested at creation; created is false when another process in the same
        // session already made this name, and this run then returns without showing anything.
        _instanceMutex = new Mutex(true, @"Local\JalsaNex.SingleInstance", out created);
        if (!created) return;

        // До старта окна: прибрать следы заменённой установки.
        Updater.CleanupOldFiles(null);
        Diag.Install();
        Diag.Info("запуск " + Updater.CurrentVersion().ToString(3));
        Lang.Init();
        // When the startup update step returns true, Main returns before any window is created.
        if (AutoUpdate.OnStartup()) return;   // идёт обновление: окно не открываем
        // This must be set before MainWindow is constructed, because the sidebar reads AutoNotice
        // while it is being built.
        JalsaNex.MainWindow.AutoNotice = AutoUpdate.FirstRunNotice();

        // Палитра и полосы прокрутки.
        Theme.Init();
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // The handler only logs the exception; it does not mark it handled.
        app.DispatcherUnhandledException += (_, e) =>
        {
            Diag.Error("исключение в интерфейсе", e.Exception);
        };
        Scrollbars.Apply(app);

        // The first argument after the executable is used as the start section; a key with no page
        // factory leaves the page area empty, because Navigate ignores it.
        var initial = argv.Length > 1 ? argv[1] : "dashboard";
        var win = new MainWindow(initial);
        // NORRORIO_TOPMOST=1: окно поверх всех, в левом верхнем углу.
        if (Environment.GetEnvironmentVariable("NORRORIO_TOPMOST") == "1")
        {
            win.Topmost = true;
            win.WindowStartupLocation = WindowStartupLocation.Manual;
            win.Left = 0;
            win.Top = 0;
            // Activation waits for Loaded, so it runs once the window has been shown.
            win.Loaded += (_, _) => win.Activate();
        }
        // Фоновая проверка обновлений — после показа окна, тихо.
        win.Loaded += (_, _) => AutoUpdate.StartBackground();
        app.Run(win);
    }

    // Самопроверка: окно создаётся за пределами экрана и должно получить
    // ненулевой размер. Код 0 — ок, 4 — нулевой размер, 3 — исключение.
    private static int SelfTest(string initial = "dashboard")
    {
        // rc starts at 3, so a failure before the queued callback sets it still reports an
        // exception.
        int rc = 3;
        try
        {
            Lang.Init();
            Theme.Init();
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Scrollbars.Apply(app);
            // BeginInvoke queues the window work to run once app.Run starts the dispatcher loop;
            // Shutdown in finally is what makes Run return.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var win = new MainWindow(initial);
                    win.WindowStartupLocation = WindowStartupLocation.Manual;
                    win.Left = -32000; win.Top = -32000;
                    win.Show();
                    win.UpdateLayout();
                    // UpdateLayout forces measure and arrange, so ActualWidth and ActualHeight are
                    // valid immediately after Show.
                    rc = win.ActualWidth > 0 && win.ActualHeight > 0 ? 0 : 4;
                    win.Close();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SELFTEST: " + ex.Message);
                    rc = 3;
                }
                finally { app.Shutdown(); }
            }));
            app.Run();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SELFTEST: " + ex.Message);
            rc = 3;
        }
        return rc;
    }

    // Снимок окна с указанного раздела в PNG.
    // Окно позиционируется за пределы экрана; рендер по таймеру после показа.
    private static int Shot(string outPath, string initial)
    {
        int rc = 3;
        try
        {
            Lang.Init();
            Theme.Init();
            // Set before the window is constructed, because the constructor reads it to drop the
            // admin banner.
            JalsaNex.MainWindow.ShotMode = true;
            var app = new App { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            Scrollbars.Apply(app);
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    var win = new MainWindow(initial);
                    win.WindowStartupLocation = WindowStartupLocation.Manual;
                    win.Left = -32000; win.Top = -32000;
                    // Минимальные размеры не должны превышать размер снимка.
                    win.MinWidth = Math.Min(win.MinWidth, JalsaNex.MainWindow.ShotWidth);
                    win.MinHeight = Math.Min(win.MinHeight, JalsaNex.MainWindow.ShotHeight);
                    win.Width = JalsaNex.MainWindow.ShotWidth; win.Height = JalsaNex.MainWindow.ShotHeight;
                    win.Show();
                    win.UpdateLayout();
                    // The 4.5 second delay gives asynchronously loading pages time to fill in
                    // before capture.
                    var timer = new System.Windows.Threading.DispatcherTimer
                    {
                        Interval = TimeSpan.FromMilliseconds(4500),
                    };
                    timer.Tick += (_, _) =>
                    {
                        timer.Stop();
                        try
                        {
                            // Страница успела догрузиться асинхронно: обновляем компоновку и рисуем содержимое окна.
                            win.UpdateLayout();
                            var pageAll = win.Content as FrameworkElement ?? win;
                            pageAll.UpdateLayout();
                            int w = (int)Math.Ceiling(pageAll.ActualWidth > 0 ? pageAll.ActualWidth : win.ActualWidth);
                            int h = (int)Math.Ceiling(pageAll.ActualHeight > 0 ? pageAll.ActualHeight : win.ActualHeight);
                            // When neither the content nor the window has a size, the shot size is
                            // used less fixed margins, so 1120 by 740 becomes 1104 by 702.
                            if (w <= 0 || h <= 0) { w = (int)JalsaNex.MainWindow.ShotWidth - 16; h = (int)JalsaNex.MainWindow.ShotHeight - 38; }

                            // 96 DPI maps one device-independent unit to one pixel.
                            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
                            // Рисуем на непрозрачной поверхности цвета фона окна.
                            var visual = new DrawingVisual();
                            using (var dc = visual.RenderOpen())
                                dc.DrawRectangle(Theme.Bg, null, new Rect(0, 0, w, h));
                            // The background rectangle is rendered first, so transparent parts of
                            // the page come out in the theme background color.
                            bmp.Render(visual);
                            bmp.Render(pageAll);
                            var enc = new PngBitmapEncoder();
                            enc.Frames.Add(BitmapFrame.Create(bmp));
                            using (var fs = File.Create(outPath)) enc.Save(fs);
                            rc = 0;
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("SHOT: " + ex.Message);
                            rc = 3;
                        }
                        finally
                        {
                            // Errors from Close are swallowed so Shutdown still runs and Run
                            // returns.
                            try { win.Close(); } catch { }
                            app.Shutdown();
                        }
                    };
                    timer.Start();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("SHOT: " + ex.Message);
                    rc = 3;
                    // When setup throws, the timer never starts, so shutdown happens here instead.
                    app.Shutdown();
                }
            }));
            app.Run();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("SHOT: " + ex.Message);
            rc = 3;
        }
        return rc;
    }

    // Одиночный запуск (Mutex): дубль — тихий выход.
    private static Mutex? _instanceMutex; // живёт всё время работы: иначе GC снимет блокировку

    /// <summary>
    /// The field is cleared before Dispose so it never refers to a disposed mutex; any exception is
    /// ignored.
    /// </summary>
    internal static void ReleaseInstanceLock()
    {
        try
        {
            var mutex = _instanceMutex;
            _instanceMutex = null;
            mutex?.Dispose();
        }
        catch { }
    }

    /// <summary>
    /// The ownership flag is discarded, so this instance keeps running even if another process now
    /// holds the name.
    /// </summary>
    internal static void ReacquireInstanceLock()
    {
        try { _instanceMutex = new Mutex(true, @"Local\JalsaNex.SingleInstance", out _); }
        catch { }
    }
}
