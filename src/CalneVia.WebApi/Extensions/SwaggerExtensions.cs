/*
 * Sets up Swagger document generation and mounts the Swagger UI for the API. AddCustomSwagger runs
 * during service registration and reads the base path, which becomes the server URL.
 * UseCustomSwagger runs on the request pipeline. It serves the api-docs folder as static files
 * under /swagger and adds one UI entry for the generated v1 document plus one for each JSON file
 * found there.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;
using CalneVia.Application;
using CalneVia.Application.Interfaces;
using CalneVia.Contracts.Models;

namespace CalneVia.WebApi.Extensions;

public static class SwaggerExtensions
{
    public static IServiceCollection AddCustomSwagger(this IServiceCollection services)
    {
        // Builds a temporary provider only to resolve IAppConfiguration before the container is
        // finished; the scope ends when the method returns.
        using var scope = services.BuildServiceProvider().CreateScope();
        var configProvider = scope.ServiceProvider.GetRequiredService<IAppConfiguration>();

        services.AddSwaggerGen(c =>
        {
            c.SwaggerDoc("v1", new OpenApiInfo { Title = "CalneVia", Version = "v1" });

            c.AddServer(new OpenApiServer { Url = configProvider.GetBasePath() });

            var basePath = AppContext.BaseDirectory;
            var apiXmlPath = Path.Combine(basePath, "CalneVia.WebApi.xml");
            var domainXmlPath = Path.Combine(basePath, "CalneVia.Domain.xml");

            // XML doc files are optional, so a missing file is skipped instead of failing startup.
            if (File.Exists(apiXmlPath))
            {
                c.IncludeXmlComments(apiXmlPath);
            }

            if (File.Exists(domainXmlPath))
            {
                c.IncludeXmlComments(domainXmlPath);
            }

            // Optional: Resolve naming conflicts for similarly named models
            c.CustomSchemaIds(type => type.FullName);
        });

        return services;
    }

    public static void UseCustomSwagger(this IApplicationBuilder app, IAppConfiguration appConfig)
    {
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(
                Path.Combine(Directory.GetCurrentDirectory(), "config/solution/api-docs/")),
            RequestPath = "/swagger"
        });

        app.UseSwaggerUI(c =>
        {
            // Trimming the trailing slash avoids a double slash: a base path of /api/ yields
            // /api/swagger/v1/swagger.json.
            c.SwaggerEndpoint($"{appConfig.GetBasePath().TrimEnd('/')}/swagger/v1/swagger.json", AppConstants.ServiceName);
            // File names lose their extension, so orders.json becomes an entry at
            // base/swagger/orders.json labelled "orders Api".
            var jsonFiles = Directory.GetFiles(Constants.ApiDocsPath).Select(file => Path.GetFileNameWithoutExtension(file)).ToList();

            foreach (var jsonFile in jsonFiles)
            {
                var dynamicFilePath = Path.Combine(Directory.GetCurrentDirectory(), $"config/solution/api-docs/{jsonFile}.json");

                // An entry is added only if the file also exists in the folder that the static
                // file middleware above serves at /swagger.
                if (File.Exists(dynamicFilePath))
                {
                    c.SwaggerEndpoint($"{appConfig.GetBasePath().TrimEnd('/')}/swagger/{jsonFile}.json", $"{jsonFile} Api");
                }
            }
        });

        app.UseSwagger(c =>
        {
        });
    }
}
