using System;
using System.Collections.Generic;
using System.IO;
using JalsaNex;
using Xunit;

// «Обзор» (DashboardPage) на Linux не загружается: проверяется то, на чём он стоит, так, как он это вызывает.
public class DashboardReportTests
{
    static StateReport.Row Row(string name, string state, bool optional = false, bool byUs = false) =>
        new() { Name = name, Category = "Windows", State = state, Optional = optional, ByUs = byUs };

    [Fact]
    public void ReportPutsReturnedFirstCountsEveryStateAndMarksRows()
    {
        var rows = new[]
        {
            Row("Активный", "active"), Row("Опциональный", "active", optional: true),
            Row("Вернувшийся", "active", byUs: true), Row("Наш", "off", byUs: true), Row("Чужой", "off"),
            Row("Отсутствующий", "absent"), Row("Неясный", "unknown"),
        };
        string text = StateReport.Build(new DateTime(2025, 3, 1, 9, 5, 0), "1.9.30", "Windows 11", rows, 2, Lang.T);

        Assert.Contains("Индекс приватности: 40 / 100", text);   // без опционального и отсутствующего: 2 из 5
        Assert.Contains("Активно: 3 · отключено: 2 · вернулось: 1 · нет на этом ПК: 1 · в контейнере: 2", text);
        int returned = text.IndexOf("ВЕРНУЛОСЬ ПОСЛЕ ОТКЛЮЧЕНИЯ (1)" + Environment.NewLine + "  • Вернувшийся [Windows]",
            StringComparison.Ordinal);
        Assert.True(returned >= 0 && returned < text.IndexOf("АКТИВНО (2)", StringComparison.Ordinal), text);
        Assert.Contains("  • Опциональный [Windows] — на ваше усмотрение", text);
        Assert.Contains("  • Наш [Windows] — отключено этой программой", text);
        Assert.Contains("  • Чужой [Windows] — было отключено до программы", text);
        Assert.DoesNotContain("Отсутствующий", text);
    }
}

[Collection("ProgramData")]
public class DashboardProfileTests : IDisposable
{
    static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy");
    static readonly string EnforcedFile = Path.Combine(Dir, "enforced.txt");
    readonly bool _dirExisted = Directory.Exists(Dir);
    readonly byte[] _saved = File.Exists(EnforcedFile) ? File.ReadAllBytes(EnforcedFile) : null;

    public DashboardProfileTests() { if (_saved != null) File.Delete(EnforcedFile); }

    public void Dispose()
    {
        if (_saved != null) File.WriteAllBytes(EnforcedFile, _saved);
        else if (File.Exists(EnforcedFile)) File.Delete(EnforcedFile);
        if (!_dirExisted && Directory.Exists(Dir) && Directory.GetFileSystemEntries(Dir).Length == 0) Directory.Delete(Dir);
    }

    static TelemetryItem Item(string id, Func<bool> disable) => new() { Id = id, Name = id.ToUpperInvariant(), Disable = disable };

    [Fact]
    public void ExportedProfileDisablesOnImportAndReportsFailedAbsentAndUnknown()
    {
        var ids = new[] { "t-ok", "t-fail", "t-absent", "t-newer" };
        foreach (var id in ids) Enforce.Remember(id);
        string profile = Enforce.ExportProfile();
        foreach (var id in ids) Enforce.Forget(id);   // другой компьютер: там ещё ничего не отключено

        bool absentTouched = false;
        var items = new List<TelemetryItem>
        {
            Item("t-ok", () => true), Item("t-fail", () => throw new UnauthorizedAccessException()),
            Item("t-absent", () => absentTouched = true),
        };
        var states = new Dictionary<string, TState>
            { ["t-ok"] = TState.Active, ["t-fail"] = TState.Active, ["t-absent"] = TState.Absent };

        int applied = Enforce.ImportProfile(profile, items, states, out var unknown, out var absent, out var failed);

        Assert.Equal(1, applied);
        Assert.Equal(new[] { "T-FAIL" }, failed);
        Assert.Equal(new[] { "T-ABSENT" }, absent);
        Assert.Equal(new[] { "t-newer" }, unknown);
        Assert.False(absentTouched);
        Assert.Equal(new[] { "t-ok" }, Enforce.All());   // «Вернуть всё как было» вернёт только применённое
    }

    [Fact]
    public void ForeignOrEmptyFileIsRefusedWithItsOwnMessage()
    {
        bool touched = false;
        var items = new List<TelemetryItem> { Item("t-ok", () => touched = true) };
        var foreign = Assert.Throws<InvalidOperationException>(
            () => Enforce.ImportProfile("t-ok\n", items, null, out _, out _, out _));
        var empty = Assert.Throws<InvalidOperationException>(
            () => Enforce.ImportProfile(" \r\n\n", items, null, out _, out _, out _));
        Assert.Equal("Это не файл профиля NORRORIO Privacy.", foreign.Message);
        Assert.Equal("Файл пуст — это не профиль NORRORIO Privacy.", empty.Message);
        Assert.False(touched);
    }
}
