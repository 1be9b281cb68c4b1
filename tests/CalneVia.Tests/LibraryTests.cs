/*
 * Exercises the shared libraries directly: the Drarano config store, data access against a live
 * PostgreSQL server, the config-loader helpers, and CalleTo's address managers against the stack
 * fixture's registry. The config store is a process-wide singleton, so each InitializeConfigStore
 * call replaces whatever earlier calls loaded. CalleToTests set the global tenant and a
 * WELVETIX_REGISTRY_ environment variable for that tenant, which are process-wide state.
 */
using System.Data;
using CalleTo;
using CalleTo.Model;
using Drarano.Core;
using Drarano.Core.ConfigLoader.Extensions;
using Drarano.Core.ConfigLoader.Model;
using Drarano.Core.Utils;
using LibraryExample;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace CalneVia.Tests;

/// <summary>
/// The libraries' jobs, through their own classes.
/// </summary>
public class LibraryTests
{
    [Fact]
    public async Task TheConfigStoreLayersItsSourcesAndLaterSourcesWin()
    {
        var store = DraranoConfigStore.Instance;
        await store.InitializeConfigStore(new Dictionary<string, string> { ["A:B"] = "dictionary", ["A:C"] = "kept" }, """{"A":{"B":"json"}}""");
        // Lookups ignore case, and the JSON given after the dictionary overrides A:B while A:C
        // from the dictionary stays.
        Assert.Equal("json", DraranoConfigStore.GetConfigValue("a:b"));
        Assert.Equal("kept", DraranoConfigStore.GetConfigValue("A:C"));

        // A second initialization drops the earlier sources, so A:C is gone; within the list the
        // later JSON overrides B and D stays.
        await store.InitializeConfigStore(new List<string> { """{"A":{"B":"first","D":"d"}}""", """{"A":{"B":"second"}}""" });
        Assert.Equal("second", DraranoConfigStore.GetConfigValue("A:B"));
        Assert.Null(DraranoConfigStore.GetConfigValue("A:C"));
        Assert.Equal(["B", "D"], DraranoConfigStore.GetSectionValue("A").GetChildren().Select(c => c.Key).Order());
        Assert.False(DraranoConfigStore.GetSectionValue("Missing").Exists());

        // Malformed JSON comes out as InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => store.InitializeConfigStore("{ not json"));
    }

    [Fact]
    public async Task DataAccessRunsQueriesAndProceduresOnPostgreSql()
    {
        // DRARANO_TEST_PG replaces the default local connection string; the test needs a running
        // PostgreSQL server.
        var connectionString = Environment.GetEnvironmentVariable("DRARANO_TEST_PG") ?? "Host=127.0.0.1;Port=5432;Username=postgres;Database=postgres";
        // A unique table name keeps repeated or concurrent runs apart.
        var table = $"items_{Guid.NewGuid():N}";
        var dataAccess = new DataAccess(new Drarano.Core.Logger.Logger(), connectionString, new NpgsqlConnectionFactory());

        // ExecuteQuery returns true only when rows were affected: CREATE TABLE affects none and
        // gives false, the inserts give true, and an UPDATE that matches nothing gives false.
        Assert.False(dataAccess.ExecuteQuery($"CREATE TABLE {table} (id serial PRIMARY KEY, name text)"));
        Assert.True(dataAccess.ExecuteQuery($"INSERT INTO {table} (name) VALUES ('first')"));
        Assert.True(await dataAccess.ExecuteQueryAsync($"INSERT INTO {table} (name) VALUES ('second'), ('second')"));
        Assert.False(await dataAccess.ExecuteQueryAsync($"UPDATE {table} SET name = 'none' WHERE false"));
        Assert.Equal(["first", "second", "second"], dataAccess.ExecuteDataTable($"SELECT name FROM {table} ORDER BY id").Rows.Cast<DataRow>().Select(r => (string)r["name"]));
        // A failing query returns null instead of throwing.
        Assert.Null(dataAccess.ExecuteDataTable("SELECT * FROM no_such_table"));

        dataAccess.ExecuteQuery($"CREATE PROCEDURE count_{table}(item_name text, INOUT item_count bigint) LANGUAGE sql AS 'SELECT count(*) FROM {table} WHERE name = item_name'");
        // The procedure is called by name with its parameters; the INOUT item_count goes in as
        // DBNull and comes back as a column of the first row, here 2 for the two 'second' rows.
        var counted = dataAccess.ExecuteDataTable($"count_{table}", [new("item_name", "second"), new("item_count", DBNull.Value)]);
        Assert.Equal(2L, counted.Rows[0]["item_count"]);
    }

    [Fact]
    public void TheConfigLoaderHelpersJoinPathsAndWriteTheRequestModel()
    {
        var request = new RequestModel { ModuleName = "gateway" };

        // Append joins the segments with exactly one slash between them, collapsing the doubled
        // slashes at /api/ and /v1/.
        Assert.Equal("http://127.0.0.1:5300/api/v1/items", new Uri("http://127.0.0.1:5300/api/").Append("/v1/", "items").ToString());
        // ToJson writes camelCase property names.
        Assert.Equal("gateway", Newtonsoft.Json.Linq.JObject.Parse(request.ToJson())["moduleName"]!.ToString());
        // ToString puts each property on its own line, and the unset InstanceId prints as nothing.
        Assert.Equal("class RequestModel {\n  ModuleName: gateway\n  InstanceId: \n}\n", request.ToString());
    }
}

[Collection("stack")]
public class CalleToTests(StackFixture stack)
{
    [Fact]
    public async Task AnAddressPublishedToTheRegistryIsListedUntilItIsRemoved()
    {
        // The tenant picks the environment variable WELVETIX_REGISTRY_tests, which points the
        // manager at the stack's registry.
        GlobalConfigStore.Tenant = "tests";
        Environment.SetEnvironmentVariable("WELVETIX_REGISTRY_tests", stack.Registry.BaseAddress!.ToString());
        var manager = await new ServiceDiscoveryAddressManagerBuilder().SetFrequency(15000).SetConfigurationFrom(AddressManagerBuilder.ConfigurationFrom.registry).Build();

        var published = await manager.PublishAddress(new AddressModel { ServiceType = "PAYMENTS", UniqueKey = "payments-1", Addresses = [new Address { Key = "rest", Value = "http://127.0.0.1:1" }] });
        Assert.Equal(1, published.StatusCode);
        // GetAddressListFromAPI queries one service type, while the forced refresh fetches every
        // type and returns them keyed by type.
        Assert.Equal(["payments-1"], (await manager.GetAddressListFromAPI("PAYMENTS")).ServiceAddressDataModels.Select(a => a.UniqueKey));
        Assert.Contains("PAYMENTS", (await manager.ForceGetAddressListValueTask()).Keys);

        // A forced refresh that reaches no registry keeps the addresses already held.
        Environment.SetEnvironmentVariable("WELVETIX_REGISTRY_tests", $"http://127.0.0.1:{StackFixture.FreePort()}");
        var unreachable = await new ServiceDiscoveryAddressManagerBuilder().SetFrequency(15000).SetConfigurationFrom(AddressManagerBuilder.ConfigurationFrom.registry).Build();
        // A manager whose registry cannot be reached gets null from a forced refresh, while the
        // shared singleton still holds PAYMENTS from the earlier fetch.
        Assert.Null(await unreachable.ForceGetAddressListValueTask());
        Assert.Contains("PAYMENTS", CalleTo.DiscoveryManager.SyncAddressManagerSingleton.GetCurrentAddresseslist().Keys);

        Assert.Equal(1, (await manager.RemoveAddress("PAYMENTS", "payments-1")).StatusCode);
        Assert.Empty((await manager.GetAddressListFromAPI("PAYMENTS")).ServiceAddressDataModels);
        // Removing the same key a second time finds nothing and gives status 0.
        Assert.Equal(0, (await manager.RemoveAddress("PAYMENTS", "payments-1")).StatusCode);
    }

    [Fact]
    public async Task TheOlderAddressManagerRefusesBadSettingsAndReportsAFailedTemplateParse()
    {
        // A frequency of 1000 is refused with NotSupportedException.
        Assert.Throws<NotSupportedException>(() => new CalleTo.AddressManager.AddressManager(1000));
        // A relative path to a local file gives FileNotFoundException.
        Assert.Throws<FileNotFoundException>(() => new CalleTo.AddressManager.AddressManager(15000, null, CalleTo.AddressManager.AddressManager.ConfigurationFrom.local, "relative.json"));
        // A null template gives status 0 instead of throwing.
        Assert.Equal(0, (await CalleTo.AddressManager.AddressManager.AddressTemplateParse(null!)).StatusCode);
    }
}
