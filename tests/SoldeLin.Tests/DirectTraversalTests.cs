using System.Net;
using SoldeLin.Compatibility;
using Xunit;

namespace SoldeLin.Tests;

public class DirectTraversalTests
{
    // A LAN-only grant skips the traversal server, but with no traversal route the direct path is off.
    [Fact]
    public void LocalInvitationWithoutATraversalRouteIsRefusedAsDisabled()
    {
        var route = new TlsRoute("127.0.0.1", 1, "/id");
        var routes = new RouteTable(route, route, new Dictionary<string, TlsRoute> { ["lab"] = route });
        using var identity = DeviceIdentity.CreateForTest("1234567");
        var address = RendezvousAddress.Encode(new IPEndPoint(IPAddress.Loopback, 1));
        var refused = Assert.Throws<IOException>(() => DirectTraversal.AcceptHost(identity, routes, address, true, "lab", null));
        Assert.Equal("Direct route disabled", refused.Message);
    }
}
