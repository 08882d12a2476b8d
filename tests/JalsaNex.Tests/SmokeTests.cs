using JalsaNex;
using Xunit;

public class SmokeTests
{
    [Fact]
    public void External() => Assert.True(Ops.IsExternalAddress(System.Net.IPAddress.Parse("8.8.8.8")));
}
