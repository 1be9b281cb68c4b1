using CalleTo;

namespace CalneVia.Infrastructure.Services;

/// <summary>
/// Builds the discovery address manager once and keeps it for the gateway.
/// </summary>
public class AddressManagerService
{
    public AddressManagerBuilder? AddressManager { get; private set; }

    public async Task InitializeAsync(IServiceDiscoveryAddressManagerBuilder builder)
    {
        AddressManager = await builder.Build();
    }
}
