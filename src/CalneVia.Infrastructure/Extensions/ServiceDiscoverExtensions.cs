/*
 * Registers the service-discovery singletons and, at startup, starts an address manager whose
 * callback turns each discovered service list into YARP cluster configuration.
 * UseServiceDiscoveryAsync resolves the discovery state, address manager, YARP config provider,
 * reloader and cluster loader, builds the address-manager settings from AppSettings, and awaits
 * initialization. On each callback it records the time, generates clusters from the services
 * against the current provider, and, if any result, reloads routes and clusters together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CalneVia.Application.Interfaces;
using CalneVia.Contracts.Models;
using CalneVia.Infrastructure.Interfaces;
using CalneVia.Infrastructure.Repositories;
using CalneVia.Infrastructure.Services;
using CalneVia.Infrastructure.YarpIntegration;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using CalleTo;
using CalleTo.DiscoveryManager;
using CalleTo.Interface;
using CalleTo.Model;
using Yarp.ReverseProxy.Configuration;
using Drarano.Core.Logger;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.Extensions;

public static class ServiceDiscoverExtensions
{
   
    private static readonly IAdvancedLogger _logger =
    new Drarano.Core.Logger.Logger(typeof(ServiceDiscoverExtensions));
    /// <summary>
    /// Registration errors are logged and swallowed, and the collection is returned regardless.
    /// </summary>
    public static IServiceCollection AddServiceDiscoverServices(this IServiceCollection services)
    {
        try
        {
            services.AddSingleton<IServiceDiscoveryManager, ServiceDiscoveryManager>();
            services.AddSingleton<IServiceDiscoveryState, InMemoryServiceDiscoveryState>();
            services.AddSingleton<AddressManagerService>();
            services.AddSingleton<IServiceDiscoveryPublisher, DefaultServiceDiscoveryPublisher>();
            services.AddSingleton<IServiceDiscoveryService, ServiceDiscoveryService>();
        }
        catch (Exception ex)
        {
            _logger.Error($"Error in AddServiceDiscoverServices: {ex}");
        }


        return services;
    }

    public static async Task<IApplicationBuilder> UseServiceDiscoveryAsync(this IApplicationBuilder app)
    {

        #region Service Discovery
        var configuration = app.ApplicationServices.GetRequiredService<IConfiguration>();
        var serviceDiscoveryState = app.ApplicationServices.GetRequiredService<IServiceDiscoveryState>();
        var addressManagerService = app.ApplicationServices.GetRequiredService<AddressManagerService>();

        // The YARP types come from a scope that is disposed when this method returns, yet the
        // callback keeps using them. They are registered as singletons in YarpExtensions, so the
        // scope hands back the root instances.
        using var scope = app.ApplicationServices.CreateScope();
        var yarpConfigProvider = scope.ServiceProvider.GetRequiredService<IYarpConfigProvider>();
        var yarpConfigReloader = scope.ServiceProvider.GetRequiredService<YarpConfigReloader>();
        var yarpClusterConfigLoader = scope.ServiceProvider.GetRequiredService<YarpClusterConfigLoader>();

        // The path is built from the application's base directory, not from the working directory.
        var path = Path.Combine(AppContext.BaseDirectory, "config/app/service-discovery.json");
        // The refresh frequency defaults to 50000 when not set. A "ServiceDiscoveryFrom" value of
        // exactly "0" reads the file; any other value, or none, uses the registry.
        IServiceDiscoveryAddressManagerBuilder builder = new ServiceDiscoveryAddressManagerBuilder()
            .SetFrequency(configuration.GetSection("AppSettings").GetValue<int?>("ServiceDiscoveryRefreshFrequency").GetValueOrDefault(50000))
            .SetConfigurationFrom(configuration.GetSection("AppSettings").GetValue<string>("ServiceDiscoveryFrom") == "0" ? AddressManagerBuilder.ConfigurationFrom.local : AddressManagerBuilder.ConfigurationFrom.registry)
            .SetFileName(path)
            .SetActionCallBack(services =>
            {
                // The time is stamped, in local time, before any processing, so it updates even
                // when cluster generation then fails.
                serviceDiscoveryState.LastCallbackTime = DateTime.Now;
                // Each callback run gets a new correlation id as a log property, which lasts for
                // this using block.
                using (Drarano.Core.Logger.Logger.PushProperty(AppConstants.CorrelationLoggerKey, Guid.NewGuid()))
                {
                    _logger.Info($"Getting Services from Service Discovery. Service Count: {services.Count}");
                    try
                    {
                        var clusters = yarpClusterConfigLoader.GenerateClusterConfigs(services, yarpConfigProvider);
                        // An empty result leaves the current routes and clusters in place instead
                        // of reloading with none. On reload, the provider's existing routes are
                        // passed back unchanged alongside the new clusters.
                        if (clusters.Any())
                        {
                            yarpConfigReloader.ReloadRoutesAndClusters(yarpConfigProvider.GetConfig().Routes, clusters);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors are caught here so they are logged and do not propagate out of
                        // the callback.
                        _logger.Error($"Error while loading the Routes & Cluster Configuration{ex}");
                    }
                   
                }
            })
            .AddHeaders(new Dictionary<string, string>
            {

                { AppConstants.InvokedByHeaderKey, AppConstants.ServiceName }
            });

        // The await holds this method until the address manager's initialization finishes, so
        // callers that await it continue only afterward.
        await addressManagerService.InitializeAsync(builder);
        #endregion
        return app;
    }

}
