// Calls the libraries' jobs on the input given and prints what comes back:
//   dotnet run --project examples/LibraryExample -- "<PostgreSQL connection string>" [registry URL]
// The registry part runs against stubs/ServiceRegistry.
using System.Data;
using CalleTo;
using CalleTo.DiscoveryManager;
using CalleTo.Model;
using Drarano.Core;
using Drarano.Core.ConfigLoader.Extensions;
using Drarano.Core.ConfigLoader.Model;
using Drarano.Core.Utils;
using LibraryExample;

// Both arguments are optional: the first is the PostgreSQL connection string, the second the
// registry URL, each with a local default.
var connectionString = args.Length > 0 ? args[0] : "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres";
var registryUrl = args.Length > 1 ? args[1] : "http://127.0.0.1:5300";
// The logging configuration is loaded from an empty configuration before the first Logger is
// created below.
Drarano.Core.Logger.Logger.LoadConfig(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());

Console.WriteLine("== DraranoConfigStore");
var store = DraranoConfigStore.Instance;
// Each InitializeConfigStore call below replaces what the store serves, and the printed A:B shows
// which source the store holds afterwards.
await store.InitializeConfigStore(new Dictionary<string, string> { ["A:B"] = "from dictionary", ["A:C"] = "kept" });
Console.WriteLine($"dictionary: A:B={DraranoConfigStore.GetConfigValue("A:B")}");
await store.InitializeConfigStore("""{"A":{"B":"from json text"}}""");
Console.WriteLine($"json text: A:B={DraranoConfigStore.GetConfigValue("A:B")}");
var jsonFile = Path.Combine(Path.GetTempPath(), "drarano-example.json");
File.WriteAllText(jsonFile, """{"A":{"B":"from json file"}}""");
await store.InitializeConfigStore(new FileInfo(jsonFile));
Console.WriteLine($"json file: A:B={DraranoConfigStore.GetConfigValue("A:B")}");
await store.InitializeConfigStore(new List<string> { """{"A":{"B":"first"}}""", """{"A":{"B":"second"}}""" });
Console.WriteLine($"json list: A:B={DraranoConfigStore.GetConfigValue("A:B")}");
// Dictionary and JSON in one call. The printed A:B and A:C show which source takes precedence and
// whether a key found only in the dictionary survives.
await store.InitializeConfigStore(new Dictionary<string, string> { ["A:B"] = "dictionary", ["A:C"] = "kept" }, """{"A":{"B":"json wins"}}""");
Console.WriteLine($"dictionary + json: A:B={DraranoConfigStore.GetConfigValue("A:B")} A:C={DraranoConfigStore.GetConfigValue("A:C")}");
await store.InitializeConfigStore(new Dictionary<string, string> { ["A:B"] = "pairs" }, new List<string> { """{"A":{"D":"added"}}""" });
var section = DraranoConfigStore.GetSectionValue("A");
Console.WriteLine($"pairs + json list: section A = {string.Join(", ", section.GetChildren().Select(c => $"{c.Key}={c.Value}"))}");
// Only InvalidOperationException is caught, so malformed JSON surfacing as any other type ends the
// program here.
try
{
    await store.InitializeConfigStore("{ not json");
}
catch (InvalidOperationException ex)
{
    Console.WriteLine($"bad json: {ex.GetType().Name}: {ex.Message}");
}

Console.WriteLine("== DataAccess on PostgreSQL");
var dataAccess = new DataAccess(new Drarano.Core.Logger.Logger(typeof(DataAccess)), connectionString, new NpgsqlConnectionFactory());
// IF NOT EXISTS lets the example run again, but rows pile up across runs, so ExecuteDataTable also
// lists rows from earlier runs.
dataAccess.ExecuteQuery("CREATE TABLE IF NOT EXISTS example_items (id serial PRIMARY KEY, name text NOT NULL)");
Console.WriteLine($"ExecuteQuery insert: {dataAccess.ExecuteQuery("INSERT INTO example_items (name) VALUES ('first')")}");
Console.WriteLine($"ExecuteQueryAsync insert: {await dataAccess.ExecuteQueryAsync("INSERT INTO example_items (name) VALUES ('second')")}");
var table = dataAccess.ExecuteDataTable("SELECT id, name FROM example_items ORDER BY id");
Console.WriteLine($"ExecuteDataTable: {string.Join(", ", table.Rows.Cast<DataRow>().Select(r => $"{r["id"]}:{r["name"]}"))}");
// CREATE OR REPLACE keeps reruns from failing on an existing procedure.
dataAccess.ExecuteQuery("CREATE OR REPLACE PROCEDURE example_count_named(item_name text, INOUT item_count bigint) LANGUAGE sql AS 'SELECT count(*) FROM example_items WHERE name = item_name'");
// The INOUT parameter must still be passed. DBNull fills it, and the count comes back in the
// result row under the same name.
var counted = dataAccess.ExecuteDataTable("example_count_named", [new("item_name", "second"), new("item_count", DBNull.Value)]);
Console.WriteLine($"ExecuteDataTable(procedure): item_count={counted.Rows[0]["item_count"]}");

Console.WriteLine("== ConfigLoader helpers");
Console.WriteLine($"Append: {new Uri("http://127.0.0.1:5300/api/").Append("/v1/", "serviceregistry")}");
var request = new RequestModel { ModuleName = "gateway", InstanceId = "instance-1" };
Console.WriteLine($"ToJson: {request.ToJson()}");
Console.Write($"ToString: {request}");

Console.WriteLine("== CalleTo against the registry");
// Set before any manager is built, because AddressManagerBuilder.CreateInstance ends the process
// when the tenant is empty.
GlobalConfigStore.Tenant = "example";
// The variable name ends in the tenant set above, so the two must match.
Environment.SetEnvironmentVariable("WELVETIX_REGISTRY_example", registryUrl);
var discovery = new ServiceDiscoveryManager();
Console.WriteLine($"GetIP={discovery.GetIP()} GetNatIP={discovery.GetNatIP()} GetServiceRegistry={discovery.GetServiceRegistry()} GetServiceDiscoveryInfo={discovery.GetServiceDiscoveryInfo()}");
// 15000 is the lowest frequency CreateInstance accepts. Anything smaller throws
// NotSupportedException.
var manager = await new ServiceDiscoveryAddressManagerBuilder()
    .SetFrequency(15000)
    .SetConfigurationFrom(AddressManagerBuilder.ConfigurationFrom.registry)
    .Build();
// The rest value is a template. It names the PaymentsUrl key that the GlobalRegistry entry
// published next supplies.
var published = await manager.PublishAddress(new AddressModel
{
    ServiceType = "PAYMENTS", UniqueKey = "payments-1", ServiceName = "Payments",
    Addresses = [new Address { Key = "rest", Value = "Template:GlobalRegistry.PaymentsUrl" }]
});
await manager.PublishAddress(new AddressModel
{
    ServiceType = "GlobalRegistry", UniqueKey = Constant.GobalRegistryUniqueKey,
    Addresses = [new Address { Key = "PaymentsUrl", Value = "http://127.0.0.1:5401" }]
});
Console.WriteLine($"PublishAddress: {published.StatusCode} {published.StatusMessage}");
// This goes through the registry health check and the publish/local endpoint. It does not add to
// CurrentPublishedAddress.
var local = await manager.PublishLocalAddress([new AddressModel { ServiceType = "REPORTS", UniqueKey = "reports-1", Addresses = [] }]);
Console.WriteLine($"PublishLocalAddress: {local.StatusCode} {local.StatusMessage}");
var fromApi = await manager.GetAddressListFromAPI("PAYMENTS");
Console.WriteLine($"GetAddressListFromAPI(PAYMENTS): {string.Join(", ", fromApi.ServiceAddressDataModels.Select(a => a.UniqueKey))}");
// This refreshes the cached list from the registry. AddressTemplateParse below reads
// GlobalRegistry from that cache, so it has to run after both publishes.
var all = await manager.ForceGetAddressListValueTask();
Console.WriteLine($"ForceGetAddressListValueTask: {string.Join(", ", all.Keys.Order())}");
Console.WriteLine($"GetAddressList: {string.Join(", ", (await manager.GetAddressList()).Keys.Order())}");
Console.WriteLine($"GetAddressList(PAYMENTS): {string.Join(", ", (await manager.GetAddressList("PAYMENTS")).Select(a => a.UniqueKey))}");
Console.WriteLine($"GetAddressListValueTask: {(await manager.GetAddressListValueTask()).Count} types");
var payments = await manager.GetAddressListValueTask("PAYMENTS");
// Template values are rewritten in place in these Address objects, and the same list comes back in
// parsed.Addresses.
var parsed = await AddressManagerBuilder.AddressTemplateParse(payments.SelectMany(p => p.Addresses).ToList());
Console.WriteLine($"AddressTemplateParse: {parsed.StatusMessage} {string.Join(", ", parsed.Addresses.Select(a => $"{a.Key}={a.Value}"))}");
var removed = await manager.RemoveAddress("PAYMENTS", "payments-1");
Console.WriteLine($"RemoveAddress: {removed.StatusCode} {removed.StatusMessage}");
fromApi = await manager.GetAddressListFromAPI("PAYMENTS");
Console.WriteLine($"after remove: {fromApi.ServiceAddressDataModels.Count} PAYMENTS");

Console.WriteLine("== CalleTo from a local Connectors file");
var connectorsFile = Path.Combine(Path.GetTempPath(), "calleto-example-connectors.json");
File.WriteAllText(connectorsFile, """{"Connectors":[{"ServiceType":"ORDERS","UniqueKey":"orders-local","Addresses":[{"Key":"rest","Value":"http://127.0.0.1:5101"}]}]}""");
var localManager = await new ServiceDiscoveryAddressManagerBuilder()
    .SetFrequency(15000)
    .SetConfigurationFrom(AddressManagerBuilder.ConfigurationFrom.local)
    .SetFileName(connectorsFile)
    .Build();
Console.WriteLine($"GetAddressList(ORDERS): {string.Join(", ", (await localManager.GetAddressList("ORDERS")).Select(a => a.UniqueKey))}");
// In local mode a publish is only recorded in CurrentPublishedAddress, so the registry query next
// to it shows nothing for LOCALONLY.
var localPublish = await localManager.PublishAddress(new AddressModel { ServiceType = "LOCALONLY", UniqueKey = "local-1" });
Console.WriteLine($"PublishAddress: {localPublish.StatusCode} {localPublish.StatusMessage}; in registry: {(await manager.GetAddressListFromAPI("LOCALONLY")).ServiceAddressDataModels?.Count ?? 0}");
// Local mode refuses removal with status code 2.
var localRemove = await localManager.RemoveAddress("ORDERS", "orders-local");
Console.WriteLine($"RemoveAddress: {localRemove.StatusCode} {localRemove.StatusMessage}");
#pragma warning disable CS0618
// CS0618 is the obsolete-member warning, and it is silenced only around this construction.
var obsolete = new CalleTo.AddressManager.AddressManager(15000, null, CalleTo.AddressManager.AddressManager.ConfigurationFrom.local, connectorsFile);
#pragma warning restore CS0618
Console.WriteLine($"obsolete AddressManager GetAddressList(ORDERS): {string.Join(", ", (await obsolete.GetAddressList("ORDERS")).Select(a => a.UniqueKey))}; RemoveAddress: {(await obsolete.RemoveAddress("ORDERS", "orders-local")).StatusCode}");

Console.WriteLine("== CalleTo with the registry down");
// This points the registry at a port nothing is expected to answer on. Only managers built after
// this line see the change.
Environment.SetEnvironmentVariable("WELVETIX_REGISTRY_example", "http://127.0.0.1:9");
var downManager = await new ServiceDiscoveryAddressManagerBuilder().SetFrequency(15000).SetConfigurationFrom(AddressManagerBuilder.ConfigurationFrom.registry).Build();
// GetAddressListFromAPI does no health check, so it returns StatusCode 0 "Failed" as soon as every
// client has failed once.
var down = await downManager.GetAddressListFromAPI("PAYMENTS");
Console.WriteLine($"GetAddressListFromAPI: {down.StatusCode} {down.StatusMessage}");
if (args.Contains("--with-retries"))
{
    // Publishing retries the registry's health check 12 times, 5 seconds apart, before it fails.
    var downPublish = await downManager.PublishAddress(new AddressModel { ServiceType = "PAYMENTS", UniqueKey = "payments-2" });
    Console.WriteLine($"PublishAddress: {downPublish.StatusCode} {downPublish.StatusMessage}");
}
