/*
 * Keeps a persistent, case-insensitive set of item IDs that the app has switched off, stored one
 * per line in a text file under the common application data folder. Every operation reloads the
 * file rather than caching it, and reads and writes of the list happen under the Gate lock. Each
 * real change saves the file and bumps a version counter so other code can notice it. On top of
 * this list, the class finds items that came back on, disables or re-enables items through
 * TelemetryItem, and exports or imports the list as a text profile whose first non-blank line is a
 * fixed header.
 */
using System.IO;
using System.Text;

namespace JalsaNex;

// Защита от «авторестора»: какие сервисы/задачи были заглушены приложением.
// Список живёт в CommonApplicationData и переживает перезапуск.
internal static class Enforce
{
    /// <summary>
    /// Serializes the load-modify-save sequences and the version counter so that concurrent
    /// Remember and Forget calls do not overwrite each other's file.
    /// </summary>
    private static readonly object Gate = new();

    // Счётчик изменений списка, растёт под Gate при каждом изменении.
    private static int _version;
    public static int Version { get { lock (Gate) return _version; } }
    /// <summary>
    /// Bumps Version without touching the file, so anything watching Version can be made to
    /// refresh.
    /// </summary>
    public static void Touch() { lock (Gate) _version++; }

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "NORRORIO Privacy");
    private static string FilePath => Path.Combine(Dir, "enforced.txt");

    private static HashSet<string> Load()
    {
        // Ordinal case-insensitive comparison makes IDs that differ only in case a single entry; a
        // missing or unreadable file yields an empty or partial set instead of an exception.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(FilePath)) return set;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var id = line.Trim();
                if (id.Length > 0) set.Add(id);
            }
        }
        catch { }
        return set;
    }

    private static void Save(HashSet<string> set)
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // Sorting before writing keeps the file's order stable regardless of hash-set order.
            var lines = new List<string>(set);
            lines.Sort(StringComparer.OrdinalIgnoreCase);
            File.WriteAllLines(FilePath, lines);
        }
        catch { }
    }

    public static void Remember(string id)
    {
        lock (Gate)
        {
            var set = Load();
            // Add returns false for an ID that is already present, so a repeated Remember neither
            // rewrites the file nor bumps Version.
            if (set.Add(id)) { Save(set); _version++; }
        }
    }

    // Отпустить объект из-под защиты.
    public static void Forget(string id)
    {
        lock (Gate)
        {
            var set = Load();
            if (set.Remove(id)) { Save(set); _version++; }
        }
    }

    // Находится ли объект под защитой.
    public static bool Contains(string id)
    {
        lock (Gate)
        {
            return Load().Contains(id);
        }
    }

    // Только объекты из списка, которые Windows вернула в «Вкл» обратно — не любая телеметрия.
    public static List<TelemetryItem> Returned(List<TelemetryItem> items,
                                               Dictionary<string, TState> states)
    {
        var back = new List<TelemetryItem>();
        HashSet<string> set;
        // Only the file read is locked, and the filtering runs on a private copy. An item counts
        // as returned only when it is listed and its state is Active; items missing from states
        // are skipped.
        lock (Gate) { set = Load(); }
        if (set.Count == 0) return back;
        foreach (var it in items)
            if (set.Contains(it.Id) && states.TryGetValue(it.Id, out var s) && s == TState.Active) back.Add(it);
        return back;
    }

    // Объекты, которые не удалось выключить при последнем Reapply.
    public static List<TelemetryItem> LastFailed = new();

    /// <summary>
    /// Tries Disable on every item it is given and counts each success, treating an exception as a
    /// failure. The failures replace LastFailed, and the protected list itself is left unchanged.
    /// </summary>
    public static int Reapply(List<TelemetryItem> items)
    {
        int applied = 0; var failed = new List<TelemetryItem>();
        foreach (var it in items)
        {
            bool ok = false; try { ok = it.Disable(); } catch { }
            if (ok) applied++; else failed.Add(it);
        }
        LastFailed = failed;
        return applied;
    }

    // Строки для журнала: что не поддалось и почему.
    public static string[] FailureLines(IEnumerable<TelemetryItem> failed)
    {
        var lines = new List<string>();
        foreach (var it in failed)
        {
            string reason = it.Reason();
            // When the item gives no reason, the fallback text depends on whether the process runs
            // as administrator.
            if (string.IsNullOrEmpty(reason))
                reason = Ops.IsAdmin() ? Lang.T("Windows отклонила изменение; причина не определена.")
                                       : Lang.T("нужны права администратора.");
            lines.Add(Lang.T("Не поддалось: ") + Lang.T(it.Name) + " — " + reason);
        }
        return lines.ToArray();
    }

    public static List<string> All()
    {
        lock (Gate) { var list = new List<string>(Load()); list.Sort(StringComparer.OrdinalIgnoreCase); return list; }
    }

    public static int Count { get { lock (Gate) return Load().Count; } }

    // Объекты, которые сейчас в списке защиты.
    public static List<TelemetryItem> Changed(List<TelemetryItem> items)
    {
        var changed = new List<TelemetryItem>();
        HashSet<string> set;
        lock (Gate) { set = Load(); }
        if (set.Count == 0) return changed;
        foreach (var it in items)
            if (set.Contains(it.Id)) changed.Add(it);
        return changed;
    }

    // Вернуть только затронутое.
    public static int RestoreAll(List<TelemetryItem> items, out List<string> failed)
    {
        failed = new List<string>();
        int restored = 0;
        // Changed takes its snapshot before the loop. Each success then calls Forget, which
        // reloads and rewrites the file, while items that fail stay protected and are reported by
        // name.
        foreach (var it in Changed(items))
        {
            bool ok; try { ok = it.Enable(); } catch { ok = false; }
            if (ok) { Forget(it.Id); restored++; } else failed.Add(it.Name);
        }
        return restored;
    }

    public const string ProfileHeader = "NORRORIO Privacy profile v1";

    public static string ExportProfile()
    {
        var sb = new StringBuilder();
        // The header comes first, followed by the sorted IDs one per line, which is the exact
        // layout ImportProfile checks.
        sb.AppendLine(ProfileHeader);
        foreach (var id in All()) sb.AppendLine(id);
        return sb.ToString();
    }

    public static int ImportProfile(string text, List<TelemetryItem> items,
                                    Dictionary<string, TState> states,
                                    out List<string> unknown, out List<string> absent,
                                    out List<string> failed)
    {
        unknown = new List<string>();
        absent  = new List<string>();
        failed  = new List<string>();
        int applied = 0;
        // Null text returns 0 with all three out lists empty.
        if (text == null) return 0;

        var byId = new Dictionary<string, TelemetryItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in items) byId[it.Id] = it;

        // Файл без нашего заголовка — чужой, его не применяем.
        bool headerGiven = false;
        // This first pass only validates. The first non-blank trimmed line must equal
        // ProfileHeader exactly, case-sensitively, otherwise it throws before any item is
        // disabled.
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var id = raw.Trim();
            if (id.Length == 0) continue;
            if (!headerGiven)
            {
                headerGiven = true;
                if (id != ProfileHeader)
                    throw new InvalidOperationException("Это не файл профиля NORRORIO Privacy.");
            }
        }
        // Text containing only blank lines never sets headerGiven, so it is rejected here.
        if (!headerGiven) throw new InvalidOperationException("Файл пуст — это не профиль NORRORIO Privacy.");

        bool first = true;
        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var id = raw.Trim();
            if (id.Length == 0) continue;
            if (first) { first = false; continue; }
            // For example, with a header, "X" (not among items) and "Y" (disabled successfully),
            // unknown holds X, Y is remembered, and 1 is returned; when states is null, the Absent
            // check is skipped.
            if (!byId.TryGetValue(id, out var it)) { unknown.Add(id); continue; }
            if (states != null && states.TryGetValue(id, out var cur) && cur == TState.Absent)
                { absent.Add(it.Name); continue; }
            bool ok; try { ok = it.Disable(); } catch { ok = false; }
            if (!ok) { failed.Add(it.Name); continue; }
            Remember(id);
            applied++;
        }
        return applied;
    }
}
