using CalneVia.Application.Interfaces;
using CalneVia.Contracts.Models;
using CalleTo.Model;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.Services;

/// <summary>
/// Publishes the gateway itself to service discovery.
/// </summary>
public class ServiceDiscoveryService : IServiceDiscoveryService
{
    private static readonly ILogger _logger = new Drarano.Core.Logger.Logger(typeof(ServiceDiscoveryService));
    private readonly AddressManagerService _addressManagerService;
    private readonly IAppConfiguration _appConfiguration;

    public ServiceDiscoveryService(AddressManagerService addressManagerService, IAppConfiguration appConfiguration)
    {
        _addressManagerService = addressManagerService;
        _appConfiguration = appConfiguration;
    }

    public async Task PublishAddresses()
    {
        var addressManager = _addressManagerService.AddressManager;
        // Without an address manager, publishing is skipped with a warning rather than throwing.
        if (addressManager == null)
        {
            _logger.Warn("Service discovery is not initialized; the gateway is not published.");
            return;
        }

        // The instance id is the unique key, so each gateway instance is its own entry under one
        // service type.
        var response = await addressManager.PublishAddress(new AddressModel
        {
            ServiceType = AppConstants.ServiceName,
            ServiceName = AppConstants.ServiceName,
            UniqueKey = _appConfiguration.GetInstanceId(),
            Addresses = new List<Address> { new() { Key = "rest", Value = _appConfiguration.GetListenerUrl() } }
        });
        // A null response is only logged, with empty status fields; it is not treated as an error.
        _logger.Info($"Published {AppConstants.ServiceName} to service discovery: {response?.StatusCode} {response?.StatusMessage}");
    }
}
