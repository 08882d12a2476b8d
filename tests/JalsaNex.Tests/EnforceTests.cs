using JalsaNex;
using Xunit;

[Collection("ProgramData")]
public class EnforceTests
{
    static TelemetryItem Item(string id, Func<bool> disable = null, string whyNot = null) => new()
    {
        Id = id, Name = id, Detect = () => TState.Active,
        Disable = disable ?? (() => true), Enable = () => true,
        WhyNot = whyNot == null ? null : () => whyNot,
    };

    [Fact]
    public void RememberedItemsOutliveTheProcessAndAreForgottenOnRequest()
    {
        string id = "test-" + Guid.NewGuid().ToString("N");
        Enforce.Remember(id);
        Assert.True(Enforce.Contains(id.ToUpperInvariant()));
        Assert.Contains(id, File.ReadAllLines(Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "NORRORIO Privacy", "enforced.txt")));
        Enforce.Forget(id);
        Assert.False(Enforce.Contains(id));
    }

    [Fact]
    public void ReturnedAreOnlyRememberedItemsThatAreActiveAgain()
    {
        string back = "test-back-" + Guid.NewGuid().ToString("N"), still = "test-off-" + Guid.NewGuid().ToString("N");
        string never = "test-never-" + Guid.NewGuid().ToString("N");
        Enforce.Remember(back);
        Enforce.Remember(still);
        try
        {
            var items = new List<TelemetryItem> { Item(back), Item(still), Item(never) };
            var states = new Dictionary<string, TState>
                { [back] = TState.Active, [still] = TState.Off, [never] = TState.Active };
            Assert.Equal(new[] { back }, Enforce.Returned(items, states).Select(i => i.Id));
        }
        finally { Enforce.Forget(back); Enforce.Forget(still); }
    }

    [Fact]
    public void ReapplyCountsWhatWentOffAndExplainsTheRest()
    {
        var refused = Item("test-refused", () => false, "защита от изменений");
        var broken = Item("test-broken", () => throw new InvalidOperationException());
        int n = Enforce.Reapply(new List<TelemetryItem> { Item("test-ok"), refused, broken });
        Assert.Equal(1, n);
        Assert.Equal(new[] { refused, broken }, Enforce.LastFailed);
        Assert.Equal("Не поддалось: test-refused — защита от изменений", Enforce.FailureLines(Enforce.LastFailed)[0]);
    }
}
