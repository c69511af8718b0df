using PatchVault.Core.Net;

namespace PatchVault.Tests;

public sealed class PairingTests
{
    [Fact]
    public async Task PairAsync_redeems_a_code_once_and_Unpair_keeps_the_device_name()
    {
        var code = await TestSupport.IssueCodeAsync("pair@example.com");
        using var services = TestSupport.FreshServices();

        var outcome = await services.PairAsync(code.ToLowerInvariant().Insert(3, "-"), "Desk PC");

        Assert.True(outcome.Ok);
        Assert.Equal("pair@example.com", outcome.Account);
        Assert.True(services.Tokens.TryLoad(out var token));
        Assert.Equal(("pair@example.com", "Desk PC"), (token!.Account, token.Device));
        Assert.Equal("Desk PC", services.SettingsStore.Load().DeviceName);
        Assert.True(services.Engine.Status.Paired);

        var again = await services.PairAsync(code, "Other PC");
        Assert.Equal(PairStatus.Rejected, again.Status);
        Assert.Equal("That pairing code is not valid or was already used.", again.Error);
        Assert.Equal("Desk PC", services.SettingsStore.Load().DeviceName);

        services.Unpair();
        Assert.False(services.IsPaired);
        Assert.False(services.Engine.Status.Paired);
        Assert.Equal("Desk PC", services.SettingsStore.Load().DeviceName);
    }

    [Fact]
    public async Task An_unreachable_service_is_a_transport_error_and_stores_nothing()
    {
        using var services = TestSupport.FreshServices(TestSupport.DeadServer());

        var outcome = await services.PairAsync("ABC123", "Desk PC");

        Assert.Equal(PairStatus.TransportError, outcome.Status);
        Assert.False(string.IsNullOrEmpty(outcome.Error));
        Assert.False(services.IsPaired);
        Assert.Null(services.SettingsStore.Load().DeviceName);
    }

    [Fact]
    public async Task Pairing_codes_are_six_letters_or_digits_once_normalised()
    {
        Assert.Equal("AB12CD", PatchVaultClient.NormalisePairingCode(" ab-12 cd "));
        Assert.True(PatchVaultClient.LooksLikePairingCode("ab1 2cd"));
        Assert.False(PatchVaultClient.LooksLikePairingCode("AB12C"));
        Assert.False(PatchVaultClient.LooksLikePairingCode("AB12CD3"));
        Assert.False(PatchVaultClient.LooksLikePairingCode("AB12C!"));
        Assert.False(PatchVaultClient.LooksLikePairingCode(""));
        await Task.CompletedTask;
    }
}
