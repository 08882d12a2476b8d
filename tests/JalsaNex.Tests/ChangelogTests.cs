using JalsaNex;
using Xunit;

public class ChangelogTests
{
    [Fact]
    public void ReleaseNotesShipNewestFirstWithTheCurrentVersionOnTop()
    {
        var notes = Changelog.All();
        var versions = notes.Select(n => Version.Parse(n.Version)).ToList();
        Assert.Equal(versions.OrderByDescending(v => v), versions);
        Assert.Equal(typeof(Changelog).Assembly.GetName().Version.ToString(3), notes[0].Version);
        Assert.All(notes, n => Assert.NotEmpty(n.Changes));
    }
}
