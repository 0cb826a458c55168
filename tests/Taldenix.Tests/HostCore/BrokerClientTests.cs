using System.Net;
using Taldenix.OAuthBroker.Client;
using Taldenix.OAuthBroker.StandIn;
using Xunit;

namespace Taldenix.Tests.HostCore;

public sealed class BrokerClientTests
{
    [Fact]
    public async Task ClientReadsTheStandInsRepliesAndItsRefusals()
    {
        await using BrokerStandIn broker = BrokerStandIn.Start();
        using HttpClient http = new();
        BrokerClient client = new(http, new BrokerClientOptions { BrokerUrl = broker.Url, InstallId = "install-1" });

        AuthProvidersResponse providers = await client.GetProvidersAsync();
        Assert.Equal("stand-in", providers.BrokerInstanceId);
        Assert.Empty(providers.Providers);

        DeviceSignInResponse device = await client.StartDeviceSignInAsync(new DeviceSignInRequest("agent", "desk"));
        // A device code redeemed before anyone approves it is refused as AuthorizationPending with
        // status 400.
        BrokerException pending = await Assert.ThrowsAsync<BrokerException>(() => client.RedeemDeviceAsync(device.DeviceCode));
        Assert.Equal(BrokerErrors.AuthorizationPending, pending.Error);
        Assert.Equal(HttpStatusCode.BadRequest, pending.Status);

        // An unknown session is refused with BrokerSignInRequired.
        BrokerException unknown = await Assert.ThrowsAsync<BrokerException>(() => client.GetAccountAsync("no-session"));
        Assert.Equal(BrokerErrors.BrokerSignInRequired, unknown.Error);
        // Signing out with an unknown token completes without an exception.
        await client.SignOutAsync("no-token");

        Assert.Throws<ArgumentException>(() => new BrokerClient(http, new BrokerClientOptions { BrokerUrl = new Uri("http://broker.example"), InstallId = "i" }));
    }
}
