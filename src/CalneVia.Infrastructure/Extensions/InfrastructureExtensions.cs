/*
 * Wires the infrastructure layer into dependency injection in a fixed order: JWT authentication
 * from the IAMSettings section, YARP gateway and service-discovery registrations, then an
 * in-memory cache service.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using CalneVia.Application.Interfaces;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.Services;

namespace CalneVia.Infrastructure.Extensions
{
    public static class InfrastructureExtensions
    {
        public static async Task<IServiceCollection> AddInfrastructure(this IServiceCollection services,
                IConfiguration configuration)
        {
            // Get yields null when the section is missing, and AddExtendedAuthentication then
            // throws InvalidOperationException, stopping startup.
            var iamSettings = configuration.GetSection("IAMSettings").Get<IAMSettings>();

            #region AccessManagement
            await services.AddExtendedAuthentication(iamSettings);
            #endregion

            #region Gateway & ServiceDiscovery
            await services.AddYarpConfiguration();
            services.AddServiceDiscoverServices();
            services.AddSingleton<ServiceDiscoveryService>();
            #endregion

            #region SevicesInjection
            services.AddSingleton<ICacheService, IMemoryCacheService>();
            #endregion
          


            return services;
        }
    }
}
