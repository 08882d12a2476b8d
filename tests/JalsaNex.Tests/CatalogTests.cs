using JalsaNex;
using Xunit;
using Row = JalsaNex.StateReport.Row;

public class CatalogTests
{
    [Fact]
    public void ScanGivesEveryCatalogueItemItsOwnState()
    {
        var items = TelemetryCatalog.All();
        var states = TelemetryCatalog.States(items);
        Assert.NotEmpty(items);
        Assert.Equal(items.Count, states.Count);
        Assert.All(items, i => Assert.True(i.Disable != null && i.Enable != null, i.Id));
    }

    [Fact]
    public void FailingProbeIsUnknownAndDoesNotStopTheScan()
    {
        var broken = new TelemetryItem { Id = "broken", Detect = () => throw new UnauthorizedAccessException(),
                                         WhyNot = () => throw new UnauthorizedAccessException() };
        var fine = new TelemetryItem { Id = "fine", Detect = () => TState.Off };
        var states = TelemetryCatalog.States(new List<TelemetryItem> { broken, fine });
        Assert.Equal(TState.Unknown, states["broken"]);
        Assert.Equal(TState.Off, states["fine"]);
        Assert.Null(broken.Reason());
    }

    [Fact]
    public void ReportPutsReturnedItemsFirstAndScoresOnlyPresentRequiredSources()
    {
        var rows = new[]
        {
            new Row { Name = "Вернулось", Category = "Windows", State = "active", ByUs = true },
            new Row { Name = "Активно", Category = "Windows", State = "active" },
            new Row { Name = "Выключено", Category = "Windows", State = "off", ByUs = true },
            new Row { Name = "Нет на ПК", Category = "Intel", State = "absent" },
            new Row { Name = "По желанию", Category = "Intel", State = "active", Optional = true },
        };
        string text = StateReport.Build(new DateTime(2026, 1, 2), "1.9.30", null, rows, 0, null);
        Assert.Contains("Индекс приватности: 33 / 100", text);
        Assert.Contains("ВЕРНУЛОСЬ ПОСЛЕ ОТКЛЮЧЕНИЯ (1)" + Environment.NewLine + "  • Вернулось [Windows]", text);
        Assert.Contains("АКТИВНО (2)", text);
        Assert.Contains("  • Выключено [Windows] — отключено этой программой", text);
        Assert.Equal(100, StateReport.Score(new[] { rows[3] }));
    }
}
