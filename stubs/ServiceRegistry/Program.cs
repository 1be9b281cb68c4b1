// Stand-in for the HTTP service registry that CalleTo's registry mode talks to. It keeps the
// published service addresses in memory: whatever is published is what is listed.
// Usage: dotnet run --project stubs/ServiceRegistry -- [port, default 5300]; clients find it through
// WELVETIX_REGISTRY_<tenant>=http://127.0.0.1:<port>.
using System.Collections.Concurrent;
using System.Net;
using CalleTo.Model;

// Serves an in-memory registry on loopback: publishing replaces any entry with the same UniqueKey
// under its ServiceType, listing returns locked copies of each list, and removal gives status 1
// only when something was removed.
var port = args.Length > 0 ? int.Parse(args[0]) : 5300;
var services = new ConcurrentDictionary<string, List<ServiceAddressDataModel>>();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
var app = builder.Build();

BaseResponse Publish(ServiceAddressDataModel address)
{
    var instances = services.GetOrAdd(address.ServiceType, _ => new List<ServiceAddressDataModel>());
    lock (instances)
    {
        instances.RemoveAll(existing => existing.UniqueKey == address.UniqueKey);
        instances.Add(address);
    }

    return new BaseResponse { StatusCode = 1, StatusMessage = "Success" };
}

List<ServiceAddressDataModel> Snapshot(List<ServiceAddressDataModel> instances)
{
    lock (instances)
    {
        return instances.ToList();
    }
}

app.MapGet("/health", () => Results.Ok("Healthy"));
app.MapGet("/api/v1/serviceregistry/serviceaddresses", () => services.ToDictionary(entry => entry.Key, entry => Snapshot(entry.Value)));
app.MapGet("/api/v1/serviceregistry/serviceaddress/{serviceType}", (string serviceType) => services.TryGetValue(serviceType, out var instances)
    ? new ServicesAddressDataModel { StatusCode = 1, StatusMessage = "Success", ServiceAddressDataModels = Snapshot(instances) }
    : new ServicesAddressDataModel { StatusCode = 0, StatusMessage = $"No service of type {serviceType}", ServiceAddressDataModels = [] });
app.MapPost("/api/v1/serviceregistry/publish", (ServiceAddressDataModel address) => Publish(address));
app.MapPost("/api/v1/serviceregistry/publish/local", (List<ServiceAddressDataModel> addresses) => addresses.Select(Publish).LastOrDefault()
    ?? new BaseResponse { StatusCode = 0, StatusMessage = "Nothing to publish" });
app.MapDelete("/api/v1/serviceregistry/remove/{serviceType}/{uniqueKey}", (string serviceType, string uniqueKey) =>
{
    var removed = 0;
    if (services.TryGetValue(serviceType, out var instances))
    {
        lock (instances)
        {
            removed = instances.RemoveAll(existing => existing.UniqueKey == uniqueKey);
        }
    }

    return removed > 0
        ? new BaseResponse { StatusCode = 1, StatusMessage = "Success" }
        : new BaseResponse { StatusCode = 0, StatusMessage = $"No {serviceType} with key {uniqueKey}" };
});

app.Run();
