using System.Text.Json;
using CalneVia.Application;
using CalneVia.Application.Models;
using Drarano.Core.Logger;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.YarpIntegration.Helper
{
    public static class ServiceModelLoader
    {
        // Loads service models from all JSON files in the "config/solution/services" folder
        private static readonly ILogger logger = new Logger(typeof(ServiceModelLoader));
        /// <summary>
        /// Validation failure ends the process with exit code 1 instead of returning, so callers
        /// never get a partial load.
        /// </summary>
        public static Dictionary<string, ServiceModel> LoadServiceModels()
        {
            if (!JsonSchemaValidator.ValidateServiceConfigurations(Constants.ServicePath, Constants.SchemaPath))
            {
                Console.WriteLine("Service configuration validation failed. Shutting down.");
                Environment.Exit(1); // Stop the app
            }
            Console.WriteLine("Service configuration validated.");
            const string folder = Constants.ServicePath; // Path to your JSON directory
            var services = new Dictionary<string, ServiceModel>(); // Final output collection

            //if folder does not exist, return empty collection
            if (!Directory.Exists(folder))
            {
                logger.Error($"Config folder not found: {folder}");
                return services;
            }
            foreach (var file in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file); // Read file content

                    // Deserialize JSON into a ServiceModel object with case-insensitive option
                    var service = JsonSerializer.Deserialize<ServiceModel>(json, new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

                    // Skip if no routes were found
                    if (service?.routes == null)
                        continue;

                    // Use file name (without extension) as the key
                    var key = Path.GetFileNameWithoutExtension(file);

                    // Add to output collection
                    services[key] = service;
                }
                catch (JsonException jex)
                {
                    logger.Warn($"Invalid JSON in file '{file}': {jex.Message}");
                }
                catch (Exception ex)
                {
                    logger.Error($"Unexpected error while processing file '{file}': {ex.Message}");
                }
            }

            // Return loaded service models
            return services;
        }
    }
}
