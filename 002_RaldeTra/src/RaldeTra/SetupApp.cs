/*
 * Entry point of the installer. It reads the command-line switches, prepares fonts and the theme,
 * and then takes one of four paths. /uninstall with /silent runs Uninstaller with no window, and
 * /uninstall alone opens the uninstall window. /silent with an existing install opens the update
 * window, and anything else opens the setup wizard. PrepareFonts runs first, so Theme.FontDir is
 * set before Theme.Init and before any window is built.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace JalsaNex;

/// <summary>
/// Проводник установки и удаления.
/// </summary>
internal class SetupApp : Application
{
    [STAThread]
    public static void Main()
    {
        // Switches match in any letter case, with either a / or a - prefix; the first element, the
        // program path, is scanned along with the rest.
        string[] args = Environment.GetCommandLineArgs();
        bool uninstall = false, silent = false;
        foreach (string a in args)
        {
            string l = a.ToLowerInvariant();
            if (l is "/uninstall" or "-uninstall") uninstall = true;
            if (l is "/silent" or "-silent") silent = true;
        }

        PrepareFonts();
        Theme.Init();
        // With this mode the process ends when the window passed to Run is closed.
        var app = new SetupApp { ShutdownMode = ShutdownMode.OnMainWindowClose };
        Scrollbars.Apply(app);

        if (uninstall)
        {
            if (silent) Uninstaller.Run(null);
            else app.Run(new UninstallWindow());
        }
        else if (silent && UpdateFlow.FindExistingInstall() != null)
        {
            app.Run(new UpdateWindow());
        }
        else
        {
            // This branch is also reached by /silent when no existing install is found, so a
            // silent run on a fresh machine still shows the wizard.
            app.Run(new SetupWindow());
        }
    }

    /// <summary>Шрифты лежат рядом с установщиком; без папки — встроенные TTF распаковываются во временную папку.</summary>
    static void PrepareFonts()
    {
        // Any exception is swallowed here, leaving Theme.FontDir unchanged, so a font problem
        // never stops setup.
        try
        {
            string beside = Path.Combine(AppContext.BaseDirectory, "assets", "fonts");
            if (Directory.Exists(beside))
            {
                Theme.FontDir = beside;
                return;
            }
            string tmp = Path.Combine(Path.GetTempPath(), "NORRORIOSetupFonts");
            Directory.CreateDirectory(tmp);
            var asm = Assembly.GetExecutingAssembly();
            foreach (string res in asm.GetManifestResourceNames())
            {
                if (!res.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)) continue;
                // The name is cut after the dot that precedes the stem, because ".ttf" takes the
                // last four characters; a resource ending in ".fonts.Inter.ttf" gives "Inter.ttf".
                string file = Path.Combine(tmp, res[(res.LastIndexOf('.', res.Length - 5) + 1)..]);
                int idx = res.IndexOf("NeueMachina");
                // A name containing NeueMachina keeps everything from that word on, including any
                // dots that the rule above would cut.
                if (idx >= 0) file = Path.Combine(tmp, res[idx..]);
                using Stream? s = asm.GetManifestResourceStream(res);
                using FileStream f = File.Create(file);
                s!.CopyTo(f);
            }
            Theme.FontDir = tmp;
        }
        catch { }
    }
}
