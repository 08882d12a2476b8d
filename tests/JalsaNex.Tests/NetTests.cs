using System.Net;
using JalsaNex;
using Xunit;

public class NetTests
{
    [Theory]
    [InlineData("127.0.0.1", false)]
    [InlineData("10.1.2.3", false)]
    [InlineData("172.16.0.1", false)]
    [InlineData("172.31.255.255", false)]
    [InlineData("172.32.0.1", true)]
    [InlineData("192.168.1.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("224.0.0.251", false)]
    [InlineData("0.0.0.0", false)]
    [InlineData("198.51.100.7", true)]
    [InlineData("::1", false)]
    [InlineData("fe80::1", false)]
    [InlineData("fd00::1", false)]
    [InlineData("ff02::1", false)]
    [InlineData("2a00:1450::1", true)]
    public void OnlyPublicAddressesCountAsExternal(string ip, bool external)
        => Assert.Equal(external, Ops.IsExternalAddress(IPAddress.Parse(ip)));

    [Theory]
    [InlineData("142.250.74.46", "Google")]
    [InlineData("::ffff:142.250.74.46", "Google")]   // v4 внутри v6 сравнивается как v4
    [InlineData("2a00:1450:4001::1", "Google")]
    [InlineData("13.95.255.255", "Microsoft")]       // последний адрес /11
    [InlineData("13.96.0.0", null)]                  // первый за его границей
    [InlineData("77.88.55.60", "Яндекс")]
    [InlineData("198.51.100.7", null)]
    public void OwnerComesFromTheKnownRanges(string ip, string owner)
        => Assert.Equal(owner, NetOwners.Owner(IPAddress.Parse(ip)));
}
