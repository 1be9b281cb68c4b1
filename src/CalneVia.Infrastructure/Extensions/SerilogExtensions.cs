/*
 * Configures the shared static logger from an optional logger.json, registers its Logger class for
 * both logger interfaces, and pushes the instance id from appsettings.json as a logging property.
 * Any failure is printed to the console and swallowed, so startup continues without this setup.
 */
using System;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.Extensions;

public static class SerilogExtensions
{
    public static void AddSerilog(this IServiceCollection services)
    {
        // Both JSON files are optional, so a missing file gives empty configuration instead of an
        // exception.
        try
        {
            // Load logger configuration for Serilog
            var loggerConfig = new ConfigurationBuilder()
                .AddJsonFile("logger.json", optional: true, reloadOnChange: true)
                .Build();
            Drarano.Core.Logger.Logger.LoadConfig(loggerConfig);

            // Register Serilog logger instance as the base Drarano logger
            services.AddSingleton<ILogger, Drarano.Core.Logger.Logger>();
            services.AddSingleton<ILoggerV2, Drarano.Core.Logger.Logger>();

            // Push the instance id as a logging property
            var appConfig = new AppConfiguration(
                new ConfigurationBuilder()
                    .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                    .Build());

            // The instance id comes from a separate read of appsettings.json, not from the host's
            // configuration.
            Drarano.Core.Logger.Logger.PushProperty("InstanceId", appConfig.GetInstanceId().ToString());

            Console.WriteLine("Serilog has been configured successfully.");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to configure Serilog: {ex.Message}");
        }
    }
}
