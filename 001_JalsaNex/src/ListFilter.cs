using System;

namespace JalsaNex;

// Фильтры списков для ЖИВОГО поиска и каналов, без перезапуска сканирования:
// мгновенный фильтр сужает уже загруженное в память.
internal static class ListFilter
{
    public enum Tone { Good, Warn, Neutral }

    // Каналы списка приложений: "" — все.
    public static readonly string[] AppChannels = { "", "net", "autostart", "service", "task" };

    /// <summary>
    /// An empty or null field never matches. Matching ignores case using the current culture.
    /// </summary>
    private static bool Has(string? text, string q) =>
        !string.IsNullOrEmpty(text) &&
        text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

    /// <summary>Телеметрия: при onlyActive — только активные; далее пусто ИЛИ совпадение в name/sends/категории.</summary>
    public static bool Telemetry(string name, string sends, string category, bool active, string query, bool onlyActive)
    {
        // The active-only filter applies before the text search, so an inactive item never matches
        // under it.
        if (onlyActive && !active) return false;
        var q = (query ?? "").Trim();
        return q.Length == 0 || Has(name, q) || Has(sends, q) || Has(category, q);
    }

    /// <summary>Каналы: "net"=есть сеть, "autostart", "service", "task",
    /// иначе по всем. После — поиск по имени/издателю.</summary>
    public static bool App(string name, string publisher,
        bool networkNow, bool autostart, int services, int tasks,
        string? query, string? channel)
    {
        // A null, empty or unknown channel skips the channel filter entirely.
        switch (channel)
        {
            case "net":       if (!networkNow)   return false; break;
            case "autostart": if (!autostart)    return false; break;
            case "service":   if (services <= 0) return false; break;
            case "task":      if (tasks    <= 0) return false; break;
        }
        var q = (query ?? "").Trim();
        return q.Length == 0 || Has(name, q) || Has(publisher, q);
    }

    /// <summary>Путь для отображения: ведущие "\\" (UNC) сохраняются,
    /// повторные обратные слеши внутри схлопываются в один.</summary>
    public static string DisplayPath(string? path)
    {
        if (string.IsNullOrEmpty(path)) return path ?? "";
        // Exactly one leading pair is kept. For example, \\srv\\share\a becomes \\srv\share\a.
        var lead = path.StartsWith("\\\\", StringComparison.Ordinal) ? "\\\\" : "";
        var p = path[lead.Length..];
        while (p.Contains("\\\\")) p = p.Replace("\\\\", "\\");
        return lead + p;
    }

    /// <summary>Тон счётчика «плохого»: 0 — хорошо, больше — предупреждение, отрицательное — нейтрально.</summary>
    public static Tone ToneBadCount(int n) => n < 0 ? Tone.Neutral : n == 0 ? Tone.Good : Tone.Warn;

    /// <summary>Тон счётчика «хорошего»: больше нуля — хорошо, иначе нейтрально.</summary>
    public static Tone ToneGoodCount(int n) => n > 0 ? Tone.Good : Tone.Neutral;
}
