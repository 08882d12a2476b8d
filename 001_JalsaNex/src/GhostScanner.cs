/*
 * Finds program folders directly inside the usual install locations that no Uninstall entry's
 * install directory lies in or under, and picks a main executable for each. It marks which of them
 * are referenced by Run values, scheduled tasks, services or running processes. Remove ends
 * processes started from the folder, deletes those references and revokes camera, microphone and
 * location consent for its executables. It then moves the folder into a timestamped quarantine
 * entry with an origin.txt record. QuarantineList reads those records back, and
 * RestoreFromQuarantine moves the files home. Scan and Remove share the Points substring test and
 * re-query the registry and scheduler on every call, so each acts on the current state.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace JalsaNex;

// Невидимки: программы в обычных местах установки, на которые не указывает ни одна запись Uninstall.
// Удаление снимает их следы и переносит папку в карантин, откуда её можно вернуть.
internal static class GhostScanner
{
    // Что лежит в карантине: имя, когда удалено и откуда.
    internal class QuarantineEntry
    {
        /// <summary>
        /// Starts as the quarantine entry's folder name and becomes the original folder's name once
        /// the record is read.
        /// </summary>
        public string Name;
        /// <summary>
        /// Stays at default(DateTime) when the record cannot be read, so such entries sort last in
        /// QuarantineList.
        /// </summary>
        public DateTime When;
        public string? OriginPath;  // null — запись о происхождении потеряна
        public string Dir;          // папка записи в карантине
    }

    /// <summary>
    /// The record holds two lines: the original path, then the removal time in round-trip "o"
    /// format. Files is the subfolder that receives the moved program folder.
    /// </summary>
    const string Record = "origin.txt", Files = "files";
    const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", SvcKey = @"SYSTEM\CurrentControlSet\Services";

    // Папки Windows и Microsoft по имени: их не обходим вовсе.
    static readonly string[] WindowsOwn = { "Microsoft", "Windows", "Packages", "Package Cache", "Temp" };

    // Точки соединения (например, «Application Data» внутри LocalAppData) не обходим: они ведут по кругу.
    static readonly EnumerationOptions Top = new() { AttributesToSkip = FileAttributes.ReparsePoint };
    /// <summary>
    /// Deep also skips reparse points while recursing, so junctions inside a program folder are
    /// neither sized nor searched for executables.
    /// </summary>
    static readonly EnumerationOptions Deep = new() { AttributesToSkip = FileAttributes.ReparsePoint, RecurseSubdirectories = true };

    /// <summary>
    /// The quarantine root sits under the application's data directory, wherever Backup.DataDir
    /// places it.
    /// </summary>
    static string QuarantineDir => Path.Combine(Backup.DataDir(), "quarantine");

    public static List<GhostApp> Scan(Action<string> progress)
    {
        // These are the install directories from every Uninstall subkey under each root pair, with
        // null results dropped. A candidate folder equal to any of them, or containing one, is
        // skipped.
        var registered = AppInventory.UninstallRoots
            .SelectMany(r => Ops.SubKeyNames(r[0], r[1]).Select(k => AppInventory.InstallDir(r[0], r[1] + "\\" + k)))
            .Where(d => d != null).ToList();
        // All four reference lists are built once per scan and then tested against every candidate
        // folder.
        var runs = RunValues();
        var tasks = Tasks();
        var services = Services();
        var running = new List<string>();
        // A process whose main module cannot be read throws here and is left out by the empty
        // catch.
        foreach (var p in Process.GetProcesses())
            try { running.Add(p.MainModule!.FileName); } catch { }

        // Each entry is {label, path}. Empty or missing paths are dropped, and paths that are
        // equal ignoring case are kept once, under the first label.
        var locations = new[]
        {
            new[] { "LocalAppData", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
            new[] { @"LocalAppData\Programs", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") },
            new[] { "AppData", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) },
            new[] { "ProgramData", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) },
            new[] { "Program Files", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) },
            new[] { "Program Files (x86)", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) },
        }.Where(l => l[1].Length > 0 && Directory.Exists(l[1])).DistinctBy(l => l[1].ToLowerInvariant()).ToList();

        var result = new List<GhostApp>();
        // Only the immediate subfolders of each location are candidates. Top skips junctions at
        // this level.
        foreach (var loc in locations)
            foreach (var dir in Directory.EnumerateDirectories(loc[1], "*", Top))
            {
                var name = Path.GetFileName(dir);
                // Points(x + "\\", dir) is true when dir is x itself or a parent of x. For
                // example, Program Files\Vendor is skipped when an Uninstall entry names Program
                // Files\Vendor\App, and LocalAppData\Programs is skipped as a child of
                // LocalAppData because it is a location itself.
                if (WindowsOwn.Any(w => name.StartsWith(w, StringComparison.OrdinalIgnoreCase))
                    || name.Equals(SetupInfo.Product, StringComparison.OrdinalIgnoreCase)
                    || Points(AppContext.BaseDirectory, dir)                 // своя папка программы
                    || locations.Any(l => Points(l[1] + "\\", dir))          // само место установки
                    || registered.Any(r => Points(r + "\\", dir))
                    || PathGuard.IsProtected(dir)) continue;
                // Progress is reported before the slow executable search and size count.
                progress?.Invoke(name);
                var exe = FindMainExe(dir);
                // Folders with no usable .exe, such as caches and data folders, are not reported.
                if (exe == null) continue;
                // The company comes from the executable's version resource. A null value becomes
                // "", so the Contains test and the Length check are safe.
                var company = (FileVersionInfo.GetVersionInfo(exe).CompanyName ?? "").Trim();
                var g = new GhostApp
                {
                    Name = name, Path = dir, MainExe = exe, Location = loc[0], SizeBytes = Size(dir),
                    LikelyMicrosoft = company.Contains("Microsoft", StringComparison.OrdinalIgnoreCase),
                };
                // Folders whose main executable names Microsoft as the company are dropped from
                // the result.
                if (g.LikelyMicrosoft) continue;
                if (company.Length > 0) g.Publisher = company;
                var traces = new List<string>();
                // Example: a Run command "%LOCALAPPDATA%\Foo\foo.exe --tray" expands, through
                // Points, to a path containing "…\Local\Foo\", so the folder Local\Foo gets
                // "автозапуск".
                if (runs.Any(r => Points(r[1], dir))) traces.Add("автозапуск");
                if (tasks.Any(t => Points(t[1], dir))) traces.Add("задача планировщика");
                if (services.Any(s => Points(s[1], dir))) traces.Add("служба");
                if (running.Any(p => Points(p, dir))) traces.Add("запущена сейчас");
                // The hint is set only when at least one reference was found.
                if (traces.Count > 0) g.RiskHint = "Следы: " + string.Join(", ", traces);
                result.Add(g);
            }
        return result;
    }

    /// <summary>Основной .exe папки: названный как папка, иначе самый большой; деинсталляторы,
    /// обновляльщики и отчёты о сбоях не в счёт. null — исполняемых файлов нет.</summary>
    public static string? FindMainExe(string dir)
    {
        try
        {
            // TrimEnd keeps a trailing backslash from making GetFileName return "". Key turns "Foo
            // Bar" into "foobar", which matches "FooBar.exe".
            var key = Key(Path.GetFileName(dir.TrimEnd('\\')));
            // The filter matches anywhere in the name, so "unins000.exe", "Updater.exe" and
            // "crashpad_handler.exe" are all excluded. Sorting descending on the bool puts a name
            // match before any non-match, and the largest file wins among equals. Any enumeration
            // error, such as access denied, makes the result null.
            return new DirectoryInfo(dir).EnumerateFiles("*.exe", Deep)
                .Where(f => !Regex.IsMatch(f.Name, "unins|update|crash", RegexOptions.IgnoreCase))
                .OrderByDescending(f => Key(Path.GetFileNameWithoutExtension(f.Name)) == key)
                .ThenByDescending(f => f.Length)
                .FirstOrDefault()?.FullName;
        }
        catch { return null; }
    }

    /// <summary>Снимает следы программы и переносит её папку в карантин; строки — журнал по шагам.</summary>
    public static List<string> Remove(GhostApp g)
    {
        // The path without a trailing separator is what Points, the quarantine name and the record
        // use.
        var dir = g.Path.TrimEnd('\\');
        // Remove applies the protected-folder check itself rather than relying on Scan's filter.
        // The refusal is logged, then thrown.
        if (PathGuard.IsProtected(dir))
        {
            Diag.Action("удаление невидимки " + dir, false, "защищённая папка");
            throw new InvalidOperationException("Эту папку удалять нельзя: она системная или общая.");
        }
        var log = new List<string>();
        // Processes are ended first, because Windows will not move or delete an executable that is
        // running.
        Ops.KillByPath(dir);
        log.Add("Завершены процессы, запущенные из папки.");
        // Each item is {name, command, root, key}, so the value is deleted by root, key and name.
        log.Add(Step("Удалено записей автозапуска: ", RunValues(), dir, r => Ops.DeleteValue(r[2], r[3], r[0])));
        // The task is deleted by its full path from the XML comment, and /F deletes it without a
        // confirmation prompt.
        log.Add(Step("Удалено задач планировщика: ", Tasks(), dir,
            t => Ops.Run("schtasks.exe", "/Delete /TN \"" + t[0] + "\" /F").Ok));
        // Only the result of sc delete decides whether the service counts as removed. Stopping and
        // disabling it comes first so the delete is not blocked by a running service.
        log.Add(Step("Остановлено и удалено служб: ", Services(), dir,
            s => { Ops.StopAndDisableService(s[0]); return Ops.Run("sc.exe", "delete \"" + s[0] + "\"").Ok; }));
        // Consent is revoked while the executables are still at their original paths, before the
        // move.
        foreach (var exe in Directory.EnumerateFiles(dir, "*.exe", Deep)) Ops.RemoveSensorConsent(exe);
        log.Add("Сняты доступы к камере, микрофону и геолокации.");

        var now = DateTime.Now;
        // The entry name is the timestamp followed by the folder name, so the quarantine folders
        // sort by removal time.
        var entry = Path.Combine(QuarantineDir, now.ToString("yyyyMMdd-HHmmss") + " " + Path.GetFileName(dir));
        try
        {
            Directory.CreateDirectory(entry);
            // The record is written before the move, so a kept entry always knows where its files
            // came from.
            File.WriteAllLines(Path.Combine(entry, Record), new[] { dir, now.ToString("o") });
            MoveDir(dir, Path.Combine(entry, Files));
        }
        catch (Exception ex)
        {
            // ничего не перенесено — пустая запись карантину не нужна
            if (!Directory.Exists(Path.Combine(entry, Files))) try { Directory.Delete(entry, true); } catch { }
            Diag.Action("удаление невидимки " + dir, false, ex.Message);
            // Steps already taken, such as ended processes and deleted references, are not undone.
            // The caller sees the original exception.
            throw;
        }
        log.Add("Папка перемещена в карантин: " + entry);
        Diag.Action("невидимка удалена в карантин " + dir, true, string.Join("; ", log));
        return log;
    }

    /// <summary>Содержимое карантина, новое сверху.</summary>
    public static List<QuarantineEntry> QuarantineList()
    {
        var list = new List<QuarantineEntry>();
        var root = QuarantineDir;
        // No quarantine folder means nothing was ever quarantined, so the list is empty.
        if (!Directory.Exists(root)) return list;
        foreach (var d in Directory.EnumerateDirectories(root, "*", Top))
        {
            var q = new QuarantineEntry { Dir = d, Name = Path.GetFileName(d) };
            try
            {
                // A missing or short record throws into the empty catch. The entry is still listed
                // under its folder name, with OriginPath left null, so a restore is refused.
                var rec = File.ReadAllLines(Path.Combine(d, Record));
                q.OriginPath = rec[0];
                q.Name = Path.GetFileName(rec[0]);
                q.When = DateTime.Parse(rec[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            }
            catch { }
            list.Add(q);
        }
        // Newest first. Entries without a readable time sort to the end.
        return list.OrderByDescending(q => q.When).ToList();
    }

    /// <summary>Возвращает файлы на исходное место: null — готово, иначе причина отказа.
    /// Автозапуск, задачи и службы не восстанавливаются.</summary>
    public static string? RestoreFromQuarantine(QuarantineEntry q)
    {
        if (string.IsNullOrEmpty(q.OriginPath)) return "исходный путь неизвестен";
        // The restore never overwrites, whether the original path now holds a folder or a file.
        if (Directory.Exists(q.OriginPath) || File.Exists(q.OriginPath))
            return "По исходному пути уже что-то есть: " + q.OriginPath;
        // The parent directory is recreated in case it was removed after the program went into
        // quarantine.
        Directory.CreateDirectory(Path.GetDirectoryName(q.OriginPath)!);
        MoveDir(Path.Combine(q.Dir, Files), q.OriginPath);
        // The whole entry, including origin.txt, is deleted only after the files are back.
        // Exceptions from the move propagate instead of being returned as a reason.
        Directory.Delete(q.Dir, true);
        Diag.Action("возвращена из карантина " + q.OriginPath, true);
        return null;
    }

    // Ведёт ли путь в строке (команда, XML задачи, путь образа службы) внутрь папки dir.
    static bool Points(string text, string dir)
        => Environment.ExpandEnvironmentVariables(text ?? "").IndexOf(dir + "\\", StringComparison.OrdinalIgnoreCase) >= 0;

    // Имя без пробелов, знаков и регистра: «Foo Bar» и «foobar.exe» названы одинаково.
    static string Key(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    static long Size(string dir)
    {
        // Any enumeration error reports the whole folder as 0 bytes rather than a partial sum.
        try { return new DirectoryInfo(dir).EnumerateFiles("*", Deep).Sum(f => f.Length); }
        catch { return 0; }
    }

    // Значения Run и RunOnce: {имя, команда, корень, ключ}.
    static List<string[]> RunValues()
        => (from root in new[] { "HKCU", "HKLM", "HKLM32" }
            from key in new[] { RunKey, RunKey + "Once" }
            from n in Ops.ValueNames(root, key)
            select new[] { n, Ops.GetString(root, key, n) ?? "", root, key }).ToList();

    // Задачи планировщика: {путь, XML}. schtasks ставит путь задачи комментарием перед её XML.
    static List<string[]> Tasks()
        => Regex.Matches(Ops.Run("schtasks.exe", "/Query /XML ONE").StdOut ?? "", @"<!--\s*(\\.*?)\s*-->\s*(<Task[\s\S]*?</Task>)")
            .Select(m => new[] { m.Groups[1].Value, m.Groups[2].Value }).ToList();

    // Службы: {имя, путь образа}.
    static List<string[]> Services()
        => Ops.SubKeyNames("HKLM", SvcKey).Select(n => new[] { n, Ops.GetString("HKLM", SvcKey + "\\" + n, "ImagePath") ?? "" }).ToList();

    // Удаляет то, что ведёт в папку (item[1]), и пишет одну строку журнала: сколько и что, что не поддалось.
    static string Step(string what, List<string[]> items, string dir, Func<string[], bool> delete)
    {
        var done = new List<string>();
        var failed = new List<string>();
        // Only items whose item[1] points into dir are touched. item[0] names them in the log, for
        // example "…: 1 (\Foo Update); не удалось: \Foo Sync".
        foreach (var it in items.Where(i => Points(i[1], dir)))
            (delete(it) ? done : failed).Add(it[0]);
        return what + done.Count + (done.Count > 0 ? " (" + string.Join(", ", done) + ")" : "")
            + (failed.Count > 0 ? "; не удалось: " + string.Join(", ", failed) : "");
    }

    // Перенос папки; между дисками — копия, затем удаление оригинала.
    static void MoveDir(string from, string to)
    {
        // Directory.Move is used only when both paths share a root, since it cannot move a folder
        // between volumes.
        if (string.Equals(Path.GetPathRoot(Path.GetFullPath(from)), Path.GetPathRoot(Path.GetFullPath(to)), StringComparison.OrdinalIgnoreCase))
        {
            Directory.Move(from, to);
            return;
        }
        // IgnoreInaccessible = false makes an unreadable entry throw instead of being silently
        // skipped, which would otherwise lose it when the original is deleted.
        var all = new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint, RecurseSubdirectories = true, IgnoreInaccessible = false };
        try
        {
            Directory.CreateDirectory(to);
            // Directories are created first, so empty subfolders survive the copy.
            foreach (var d in Directory.EnumerateDirectories(from, "*", all)) Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, d)));
            // File.Copy does not overwrite here. A name clash in the target throws and triggers
            // the cleanup below.
            foreach (var f in Directory.EnumerateFiles(from, "*", all)) File.Copy(f, Path.Combine(to, Path.GetRelativePath(from, f)));
        }
        catch
        {
            try { Directory.Delete(to, true); } catch { }   // недокопированное не оставляем, оригинал цел
            throw;
        }
        // The original is deleted only after every directory and file was copied.
        Directory.Delete(from, true);
    }
}
