/*
 * Reads the changelog.json resource embedded in the running assembly and returns its release notes
 * sorted newest version first. A missing resource or a null parse result gives an empty list.
 */
using System.Reflection;
using System.Text.Json;

namespace JalsaNex;

// Журнал изменений: changelog.json, вшитый в программу; новые версии первыми.
internal static class Changelog
{
    public static List<ReleaseNote> All()
    {
        using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("changelog.json");
        if (s == null) return new List<ReleaseNote>();
        var notes = JsonSerializer.Deserialize<List<ReleaseNote>>(s, new JsonSerializerOptions { IncludeFields = true }) ?? new();
        // A note with no Version counts as 0.0, so it sorts after every numbered release.
        return notes.OrderByDescending(n => Version.Parse(n.Version ?? "0.0")).ToList();
    }
}
