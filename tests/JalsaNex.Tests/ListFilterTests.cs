using JalsaNex;
using Xunit;

public class ListFilterTests
{
    [Theory]
    [InlineData("Служба DiagTrack", true, "  служба ", false, true)]    // регистр и пробелы запроса не важны
    [InlineData("Служба DiagTrack", true, "Windows", false, true)]      // совпадение в категории
    [InlineData("Служба DiagTrack", true, "отправки", false, true)]     // совпадение в описании
    [InlineData("Служба DiagTrack", true, "Яндекс", false, false)]
    [InlineData("Служба DiagTrack", false, "", true, false)]            // «только активные»
    [InlineData("Служба DiagTrack", true, "", true, true)]
    public void Telemetry(string name, bool active, string query, bool onlyActive, bool shown)
        => Assert.Equal(shown, ListFilter.Telemetry(name, "Сбор и отправки диагностики", "Windows", active, query, onlyActive));

    [Theory]
    [InlineData("net", false, 1, 1, null, false)]
    [InlineData("autostart", true, 0, 0, null, true)]
    [InlineData("service", true, 0, 1, null, false)]
    [InlineData("task", true, 1, 0, null, false)]
    [InlineData("", true, 0, 0, "contoso", true)]        // поиск по издателю
    [InlineData("autostart", true, 0, 0, "other", false)] // канал и поиск вместе
    public void App(string channel, bool autostart, int services, int tasks, string query, bool shown)
        => Assert.Equal(shown, ListFilter.App("Editor", "Contoso Ltd", false, autostart, services, tasks, query, channel));

    [Theory]
    [InlineData(@"C:\\Program Files\\\App", @"C:\Program Files\App")]
    [InlineData(@"\\server\\share\x", @"\\server\share\x")]
    [InlineData(null, "")]
    public void DisplayPathKeepsUncLeadAndCollapsesSlashes(string path, string shown)
        => Assert.Equal(shown, ListFilter.DisplayPath(path));
}
