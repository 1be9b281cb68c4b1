/*
 * Publishes service addresses on demand by opening a new dependency-injection scope, resolving
 * ServiceDiscoveryService from it and awaiting its PublishAddresses.
 */
using CalneVia.Infrastructure.Interfaces;
using CalneVia.Infrastructure.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CalneVia.Infrastructure.Repositories;

public class DefaultServiceDiscoveryPublisher : IServiceDiscoveryPublisher
{
    private readonly IServiceProvider _serviceProvider;
    public DefaultServiceDiscoveryPublisher(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }
    public async Task PublishAsync()
    {
        // The scope is disposed only after the awaited publish completes.
        using var scope = _serviceProvider.CreateScope();
        // GetRequiredService throws if ServiceDiscoveryService is not registered.
        await scope.ServiceProvider.GetRequiredService<ServiceDiscoveryService>().PublishAddresses();
    }
}
