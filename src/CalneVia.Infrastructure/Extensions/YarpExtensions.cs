/*
 * Registers the YARP reverse proxy and its supporting services from service models loaded at
 * startup, and maps both the proxy and the aggregation endpoints. AddYarpConfiguration loads the
 * models once and registers them as a singleton, which MapYarpService later resolves. It then
 * seeds the proxy with the routes and clusters of an initial config provider.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Interfaces;
using CalneVia.Infrastructure.YarpIntegration;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using Yarp.ReverseProxy.Forwarder;
using Drarano.Core.Logger;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.Extensions;

public static class YarpExtensions
{
    private static readonly ILogger logger =
        new Drarano.Core.Logger.Logger(typeof(YarpExtensions));
    /// <summary>
    /// Unlike the discovery and logging helpers, this method rethrows after logging, so a failure
    /// while loading models or registering stops startup.
    /// </summary>
    public static async Task<IServiceCollection> AddYarpConfiguration(this IServiceCollection services)
    {
        try
        {
            // Load service models
            var serviceModels = ServiceModelLoader.LoadServiceModels();

            // Register the dictionary as a singleton for endpoint mapping
            services.AddSingleton(serviceModels);

            // Add MemoryCache
            services.AddMemoryCache();

            // Add YARP services
            services.AddSingleton<IYarpConfigProvider, CustomProxyConfigProvider>();
            services.AddSingleton<YarpConfigReloader>();
            services.AddSingleton<ProxyForwardHelper>();
            services.AddSingleton<YarpForwardService>();
            services.AddSingleton<YarpClusterConfigLoader>();
            services.AddHttpClient();


            // A config provider of its own reads the initial config, with no second service
            // provider; the application later resolves another instance.
            var provider = new CustomProxyConfigProvider(serviceModels);

            // LoadFromMemory takes the provider's routes and clusters as they are at this moment;
            // later cluster changes arrive through the reloader in the discovery callback.
            services.AddReverseProxy()
                    .LoadFromMemory(provider.GetConfig().Routes, provider.GetConfig().Clusters)
                    .ConfigureHttpClient((context, handler) =>
                    {
                        // Backend redirect responses are returned to the caller instead of being
                        // followed by the proxy's HTTP client.
                        handler.AllowAutoRedirect = false;
                    });
        }
        catch (Exception ex)
        {
            logger.Error("Exception in AddYarpConfiguration", ex);
            throw;
        }
        return services;
    }

    /// <summary>
    /// Maps the proxy routes, then the aggregation endpoints. MapYarpService must run before any
    /// aggregation request arrives, because it sets the forward service the handlers use.
    /// </summary>
    public static IEndpointRouteBuilder MapYarpConfiguration(this WebApplication app)
    {
        // Map YARP
        app.MapReverseProxy();

        // Map Aggregations
        app.MapYarpService();



        return app;
    }




}
