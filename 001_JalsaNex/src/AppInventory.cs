/*
 * Builds the list of installed programs and ranks them by how much they leave running. Scan first
 * gathers lower-cased service image paths, Run/RunOnce values, scheduled-task XML, and the folders
 * of processes that hold connections. It then walks the three Uninstall roots in order, and
 * InstallDir reduces each entry that passes the filters to one install folder. That folder, plus a
 * trailing backslash, is searched for as a substring in each gathered source to fill the flags and
 * counts. Results are sorted by Score, then by name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JalsaNex
{
    /// <summary>
    /// Установленная программа (запись Uninstall) и найденные у неё следы.
    /// </summary>
    class InstalledApp
    {
        /// <summary>
        /// MainExe may be null when no main executable is found; the sensor flags then stay false.
        /// </summary>
        public string Name, InstallDir, MainExe;
        public string Publisher = "";
        public bool HasAutostart, SensorsDenied, SensorsKnown, NetworkNow;
        public int ServiceCount, TaskCount;
        public string UninstallString;
    }

    /// <summary>
    /// Инвентаризация программ: реестр Uninstall + службы + автозапуск + задачи
    /// планировщика + процессы с активными соединениями. Системные компоненты, дочерние записи
    /// и обновления (KB…) отбрасываются.
    /// </summary>
    static class AppInventory
    {
        public static List<InstalledApp> Scan(Action<string> progress = null)
        {
            // Makes progress reporting optional; with a null callback every message is a no-op.
            Action<string> say = s => { if (progress != null) progress(s); };

            say("Читаю службы…");
            var services = new List<string[]>(); // {имя, ImagePath(нижний регистр)}
            foreach (var name in Ops.SubKeyNames("HKLM", @"SYSTEM\CurrentControlSet\Services"))
            {
                var ip = Ops.GetString("HKLM", @"SYSTEM\CurrentControlSet\Services\" + name, "ImagePath");
                if (string.IsNullOrEmpty(ip)) continue;
                // Variables are expanded and the text lower-cased so the substring match against a
                // lower-cased install folder works for values such as %ProgramFiles%-based paths.
                services.Add(new[] { name, Environment.ExpandEnvironmentVariables(ip).ToLowerInvariant() });
            }

            say("Читаю автозапуск…");
            var autoruns = new List<string>();
            // Only HKCU and HKLM are searched for autoruns; the HKLM32 root used for Uninstall
            // entries is not read here.
            foreach (var root in new[] { "HKCU", "HKLM" })
                foreach (var path in new[] { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                                             @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce" })
                    foreach (var n in Ops.ValueNames(root, path))
                    {
                        var v = Ops.GetString(root, path, n);
                        if (!string.IsNullOrEmpty(v)) autoruns.Add(v.ToLowerInvariant());
                    }

            say("Читаю задачи планировщика…");
            var tasks = CollectTaskXml();

            say("Смотрю активные соединения…");
            var running = ActiveProcessDirs();

            say("Читаю список программ…");
            var result = new List<InstalledApp>();
            // Deduplication is by install folder, case-insensitive, so the first root in
            // UninstallRoots order wins.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var root in UninstallRoots)
            {
                foreach (var key in Ops.SubKeyNames(root[0], root[1]))
                {
                    var path = root[1] + "\\" + key;
                    var dn = Ops.GetString(root[0], path, "DisplayName");
                    if (string.IsNullOrWhiteSpace(dn)) continue;
                    if (Ops.GetDword(root[0], path, "SystemComponent") == 1) continue;
                    if (Ops.GetString(root[0], path, "ParentKeyName") != null) continue;       // компонент/патч
                    // Short KB-prefixed names such as KB1234567 (9 characters) are dropped as
                    // updates; a longer name starting with KB is kept.
                    if (dn.StartsWith("KB", StringComparison.OrdinalIgnoreCase) && dn.Length <= 10) continue;

                    var il = InstallDir(root[0], path);
                    if (il == null) continue;                         // общий корень — никогда не эталон программы
                    if (!Directory.Exists(il)) continue;              // программы уже нет на диске
                    if (!seen.Add(il)) continue;                      // одна программа — один пункт

                    say(dn);
                    var app = new InstalledApp
                    {
                        Name = dn.Trim(),
                        Publisher = (Ops.GetString(root[0], path, "Publisher") ?? "").Trim(),
                        InstallDir = il,
                        UninstallString = Ops.GetString(root[0], path, "UninstallString"),
                        MainExe = GhostScanner.FindMainExe(il),
                    };
                    var lowerDir = il.ToLowerInvariant();
                    // The trailing backslash stops C:\App from matching C:\Apple\run.exe.
                    app.HasAutostart = autoruns.Any(a => a.Contains(lowerDir + "\\"));
                    app.ServiceCount = services.Count(s => s[1].Contains(lowerDir + "\\"));
                    app.TaskCount = tasks.Count(x => x.Contains(lowerDir + "\\"));
                    // An exe in the folder itself or in any subfolder counts as this program.
                    app.NetworkNow = running.Any(d => d.StartsWith(lowerDir + "\\") || d == lowerDir);

                    if (app.MainExe != null)
                    {
                        var mic = Ops.SensorConsentValue(app.MainExe, "microphone");
                        var cam = Ops.SensorConsentValue(app.MainExe, "webcam");
                        // Known if either value exists. Denied only when the microphone is Deny
                        // and the webcam is Deny or absent, so a program with no microphone value
                        // is never marked denied.
                        app.SensorsKnown = mic != null || cam != null;
                        app.SensorsDenied = string.Equals(mic, "Deny", StringComparison.OrdinalIgnoreCase) &&
                                            (cam == null || string.Equals(cam, "Deny", StringComparison.OrdinalIgnoreCase));
                    }
                    result.Add(app);
                }
            }

            // Higher scores come first; equal scores fall back to a culture-aware,
            // case-insensitive name order.
            return result.OrderByDescending(a => Score(a)).ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Each entry is {root name, key path}; the order decides which root's entry survives
        /// deduplication in Scan.
        /// </summary>
        internal static readonly string[][] UninstallRoots =
        {
            new[] { "HKLM", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
            new[] { "HKLM32", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
            new[] { "HKCU", @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" },
        };

        /// <summary>Папка программы по записи Uninstall (path — ключ записи); null, если это общий корень.</summary>
        internal static string InstallDir(string root, string path)
        {
            // Quotes and a trailing backslash are stripped so "C:\X\" and C:\X compare equal.
            var il = (Ops.GetString(root, path, "InstallLocation") ?? "").Trim().Trim('"').TrimEnd('\\');
            var icon = Ops.GetString(root, path, "DisplayIcon");
            string iconDir = "";
            if (!string.IsNullOrWhiteSpace(icon))
            {
                // Only the part before the first comma is used, e.g. "C:\X\app.exe",0 gives C:\X.
                // A malformed path yields an empty string.
                try { iconDir = (Path.GetDirectoryName(icon.Trim().Trim('"').Split(',')[0]) ?? "").TrimEnd('\\'); } catch { iconDir = ""; }
            }
            // InstallLocation пуст или указывает на общий корень — берём папку из иконки
            if (il.Length == 0 || IsGenericRoot(il)) il = iconDir;
            // Fewer than 4 characters rejects empty values and bare drives such as C:, which is
            // what C:\ becomes after the trim.
            return il.Length < 4 || IsGenericRoot(il) ? null : il;
        }

        /// <summary>Корень диска, ProgramFiles, ProgramData, Windows, LocalAppData, AppData или профиль пользователя — это общий каталог, а не программа.</summary>
        static bool IsGenericRoot(string dir)
        {
            try
            {
                var full = Path.GetFullPath(dir).TrimEnd('\\');
                // A path equal to its own root, such as D:\, is a drive root.
                if (full.Equals(Path.GetPathRoot(full).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
                foreach (var sf in new[] {
                    Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                    Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData,
                    Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.Windows,
                    Environment.SpecialFolder.UserProfile })
                {
                    var p = Environment.GetFolderPath(sf);
                    // Empty results from GetFolderPath are skipped so an unavailable special
                    // folder cannot match.
                    if (!string.IsNullOrEmpty(p) && full.Equals(p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch { }
            // Any exception during path resolution counts as not generic.
            return false;
        }

        static int Score(InstalledApp a)
        {
            // чем больше реальных следов — тем выше в списке
            int s = 0;
            // Example: an active connection plus an autostart entry scores 4 + 2 = 6, above a
            // program with only a service (2) or only a task (1).
            if (a.NetworkNow) s += 4;
            if (a.HasAutostart) s += 2;
            if (a.ServiceCount > 0) s += 2;
            if (a.TaskCount > 0) s += 1;
            return s;
        }

        /// <summary>XML всех задач планировщика через COM (без запуска schtasks).</summary>
        static List<string> CollectTaskXml()
        {
            var res = new List<string>();
            try
            {
                // The Task Scheduler is reached by late-bound COM. If the ProgID is missing or any
                // call fails, the list comes back empty and every TaskCount is 0.
                var t = Type.GetTypeFromProgID("Schedule.Service");
                if (t == null) return res;
                var svc = Activator.CreateInstance(t);
                t.InvokeMember("Connect", System.Reflection.BindingFlags.InvokeMethod, null, svc, new object[0]);
                WalkXml(t.InvokeMember("GetFolder", System.Reflection.BindingFlags.InvokeMethod, null, svc, new object[] { "\\" }), res);
            }
            catch { }
            return res;
        }

        static void WalkXml(object folder, List<string> res)
        {
            var ft = folder.GetType();
            try
            {
                // Tasks and subfolders sit in separate try blocks, so a folder whose tasks cannot
                // be read is still descended into.
                var tasks = ft.InvokeMember("GetTasks", System.Reflection.BindingFlags.InvokeMethod, null, folder, new object[] { 1 });
                var tt = tasks.GetType();
                int n = Convert.ToInt32(tt.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, tasks, null));
                // These COM collections are indexed from 1, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1; i <= n; i++)
                {
                    var task = tt.InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, tasks, new object[] { i });
                    var xml = task.GetType().InvokeMember("Xml", System.Reflection.BindingFlags.GetProperty, null, task, null) as string;
                    if (!string.IsNullOrEmpty(xml)) res.Add(xml.ToLowerInvariant());
                }
            }
            catch { }
            try
            {
                var subs = ft.InvokeMember("GetFolders", System.Reflection.BindingFlags.InvokeMethod, null, folder, new object[] { 0 });
                var st = subs.GetType();
                int n = Convert.ToInt32(st.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, subs, null));
                for (int i = 1; i <= n; i++)
                    WalkXml(st.InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, subs, new object[] { i }), res);
            }
            catch { }
        }

        /// <summary>Папки исполняемых файлов, у которых сейчас есть активное соединение.</summary>
        static List<string> ActiveProcessDirs()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Several connections of one process collapse to one folder because the set ignores
            // case.
            foreach (var c in Ops.ActiveConnections())
            {
                try
                {
                    using var p = Process.GetProcessById(c.Pid);
                    // Processes that have exited or whose main module cannot be read throw here
                    // and are skipped.
                    var exe = p.MainModule.FileName;
                    if (!string.IsNullOrEmpty(exe)) set.Add(Path.GetDirectoryName(exe).ToLowerInvariant());
                }
                catch { }
            }
            return set.ToList();
        }
    }
}
