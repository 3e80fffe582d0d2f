/// <summary>
/// Runs NovaLicense against a licence server that cannot be reached: the key is checked, normalised
/// and stored before the network call, and a failed call keeps the stored key.
/// </summary>
public class LicenseTests
{
    /// <summary>
    /// Reads from a fresh NovaLicense, so the key it sees is the one that instance loaded, not one
    /// held by the instance that activated.
    /// </summary>
    static object? StoredKey() => Ui.Property(Ui.Field<object>(new NovaLicense(), "state"), "Key");

    [Fact]
    public async Task ActivateStoresTheKeyAndTheServerRefuses()
    {
        Ui.Reset();
        var license = new NovaLicense();
        Assert.Equal("Enter your Nova license to activate this PC.", license.Message);
        Assert.Equal("Enter a valid Nova license key.", (await Assert.ThrowsAnyAsync<Exception>(() => license.Activate("1234"))).Message);
        // The key is trimmed and upper-cased and then stored, even though the call fails on an
        // unknown host.
        Assert.Equal("No such host is known", (await Assert.ThrowsAnyAsync<Exception>(() => license.Activate(" nova-1234 "))).Message);
        Assert.Equal("NOVA-1234", StoredKey());
        Assert.False(await license.Ensure());
        Assert.False(await new NovaLicense().Ensure());
    }

    [Fact]
    public async Task DeactivateKeepsTheStoredKeyWhenTheCallFails()
    {
        Ui.Reset();
        await Assert.ThrowsAnyAsync<Exception>(() => new NovaLicense().Activate("NOVA-5678"));
        Assert.Equal("No such host is known", (await Assert.ThrowsAnyAsync<Exception>(() => new NovaLicense().Deactivate())).Message);
        Assert.Equal("NOVA-5678", StoredKey());
    }
}
