using CalneVia.Application.Interfaces;
using CalneVia.Contracts.Models;
using CalneVia.Infrastructure;
using CalneVia.Infrastructure.Extensions;
using CalneVia.Infrastructure.Interfaces;
using CalneVia.Infrastructure.Utility;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using CalneVia.WebApi.Extensions;
using Drarano.Core;
using Drarano.Core.Utils;

// The tenant and the other .env values, from the parent folder of the app's folder.
var envFile = Path.Combine(Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))!.FullName, Constants.TenantFileName);
GlobalConfigStore.EnvironmentValues = (File.Exists(envFile) ? File.ReadAllLines(envFile) : [])
    .Select(line => line.Trim())
    .Where(line => !line.StartsWith('#') && line.Contains('='))
    .Select(line => line.Split('=', 2))
    .DistinctBy(pair => pair[0].Trim())
    .ToDictionary(pair => pair[0].Trim(), pair => pair[1].Trim());
GlobalConfigStore.Tenant = GlobalConfigStore.EnvironmentValues.GetValueOrDefault(Constants.TenantKey);

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSerilog();
builder.Services.AddSingleton<IAppConfiguration, AppConfiguration>();
await builder.Services.AddInfrastructure(builder.Configuration);
builder.Services.AddControllers();
builder.Services.AddCustomSwagger();

var app = builder.Build();
app.Use(async (context, next) =>
{
    var correlationId = context.Request.Headers[AppConstants.CorrelationHeaderKey].FirstOrDefault() ?? Guid.NewGuid().ToString();
    ContextManager.Set(AppConstants.CorrelationLoggerKey, correlationId);
    using (Drarano.Core.Logger.Logger.PushProperty(AppConstants.CorrelationLoggerKey, correlationId))
    {
        await next();
    }
});
var appConfiguration = app.Services.GetRequiredService<IAppConfiguration>();
app.UseCustomSwagger(appConfiguration);
app.MapControllers();
app.MapYarpConfiguration();
await app.UseServiceDiscoveryAsync();
await app.Services.GetRequiredService<IServiceDiscoveryPublisher>().PublishAsync();

// The JSONata stand-in (stubs/) takes about a second to start its engine: it does so now, not inside
// the first request's path transformation, whose expressions have one second in all.
JsonataTransformationHelper.TransformJson("{}", "$");

var listener = new Uri(appConfiguration.GetListenerUrl());
app.Urls.Add($"{listener.Scheme}://{listener.Host}:{listener.Port}");
await app.RunAsync();

public partial class Program
{
}
