/*
 * Tests the gateway's rule classes in process: building forward paths, generating clusters and
 * resolving versions, the step DAG, step conditions, response-code mapping and schema validation
 * of service files. Routes, forwards, address models and DefaultHttpContext objects are built by
 * hand, so no server or backend is needed. The cluster test reads
 * YarpClusterConfigLoader.ClusterMappings, which is static and keeps the last good result when a
 * later regeneration fails.
 */
using System.Collections.Concurrent;
using System.Text;
using CalneVia.Application.Models;
using CalneVia.Infrastructure.YarpIntegration;
using CalneVia.Infrastructure.YarpIntegration.Helper;
using CalneVia.Infrastructure.YarpIntegration.Transformation;
using CalleTo.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Xunit;

namespace CalneVia.Tests;

/// <summary>
/// The rules that the gateway's jobs rest on, through the first commit's classes.
/// </summary>
public class RuleTests
{
    // As the program does at its start: the JSONata stand-in starts its engine before the rules run.
    static RuleTests() => JsonataTransformationHelper.TransformJson("{}", "$");

    /// <summary>
    /// Builds a step named s whose inner forward holds the path under test and an optional
    /// condition.
    /// </summary>
    private static Forward ForwardTo(string path, string? condition = null) => new() { requestId = "s", forward = new InnerForward { path = path, condition = condition } };

    [Fact]
    public async Task ForwardPathTransformerSubstitutesTheCatchAllAndExpressionsAndCleansTheQuery()
    {
        var context = new DefaultHttpContext();
        context.Request.Path = "/api/files/a/b";
        context.Request.QueryString = new QueryString("?x=1");
        var catchAll = new Route { request = new Request { path = "/api/files/{**catch-all}" } };
        var plain = new Route { request = new Request { path = "/api/files/a/b" } };
        // The request context is the JSON that $. expressions in a forward path are evaluated
        // against.
        const string requestContext = """{"body":{"id":42,"ref":"a/../b?x=1"},"query":{"q":"1"}}""";

        // The catch-all takes the matched rest of the request path, a/b, and the request's query
        // ?x=1 is carried over.
        Assert.Equal("/files/a/b?x=1", await ForwardPathTransformer.TransformForwardPath(context, new("S", ForwardTo("/files/{**catch-all}")), catchAll, "{}"));
        // $.body.id becomes 42 and q becomes 1; none, empty and flag have a missing, empty or no
        // value and are dropped from the query.
        Assert.Equal("/users/42?q=1", await ForwardPathTransformer.TransformForwardPath(context,
            new("S", ForwardTo("/users/$.body.id?q=$.query.q&none=$.query.none&empty=&flag")), plain, requestContext));
        // The missing value leaves an empty segment, and the doubled and trailing slashes are
        // cleaned up, giving /a/b.
        Assert.Equal("/a/b", await ForwardPathTransformer.TransformForwardPath(context, new("S", ForwardTo("/a//$.body.missing/b/")), plain, requestContext));
        // Substituted values are URL-escaped, so a/../b?x=1 stays one segment and cannot change
        // the path or add a query.
        Assert.Equal("/users/a%2F..%2Fb%3Fx%3D1", await ForwardPathTransformer.TransformForwardPath(context, new("S", ForwardTo("/users/$.body.ref")), plain, requestContext));
    }

    [Fact]
    public void ClustersFollowVersionsSubtypesAndConditionsAndTheHighestVersionIsChosen()
    {
        // Builds an instance with one rest address; version, subtype and service name are
        // optional.
        static AddressModel Instance(string key, string url, string? version = null, string? subtype = null, string? name = null) => new()
        {
            UniqueKey = key, VersionNumber = version, ServiceSubType = subtype, ServiceName = name, Addresses = [new Address { Key = "rest", Value = url }]
        };
        // The steps ask for ORDERS at minimum versions 1 and 3, ORDERS in subtype eu, TENANTED
        // chosen by ServiceName from the query, and LEGACY at version 2.
        var route = new Route
        {
            request = new Request { path = "/x" },
            forward =
            [
                new() { ["ORDERS"] = new Forward { requestId = "a", minServiceVersion = 1, forward = new InnerForward { path = "/a" } } },
                new() { ["ORDERS"] = new Forward { requestId = "b", minServiceVersion = 3, forward = new InnerForward { path = "/b" } } },
                new() { ["ORDERS"] = new Forward { requestId = "c", minServiceVersion = 1, serviceSubtype = "eu", forward = new InnerForward { path = "/c" } } },
                new() { ["TENANTED"] = new Forward { requestId = "d", minServiceVersion = 1, forward = new InnerForward { path = "/d", condition = "ServiceName=$.query.tenant" } } },
                new() { ["LEGACY"] = new Forward { requestId = "e", minServiceVersion = 2, forward = new InnerForward { path = "/e" } } }
            ]
        };
        // Only o2 and the TENANTED instances carry a VersionNumber; t3 has no name and t4 an empty
        // one, and LEGACY's single instance is unversioned.
        var services = new ConcurrentDictionary<string, List<AddressModel>>
        {
            ["ORDERS"] = [Instance("o1", "http://h1/v1/api"), Instance("o2", "http://h2", "2.0.0"), Instance("o4", "http://h4/v4", subtype: "eu")],
            ["TENANTED"] = [Instance("t1", "http://blue", "1.0", name: "blue"), Instance("t2", "http://green", "1.0", name: "green"),
                            Instance("t3", "http://nameless", "1.0"), Instance("t4", "http://nameless", "1.0", name: "")],
            ["LEGACY"] = [Instance("l1", "http://legacy")]
        };
        var provider = new CustomProxyConfigProvider(new Dictionary<string, ServiceModel> { ["svc.v1"] = new() { routes = [route] } });

        var loader = new YarpClusterConfigLoader(new Drarano.Core.Logger.Logger(), new ConfigurationBuilder().Build());
        var clusters = loader.GenerateClusterConfigs(services, provider).ToDictionary(c => c.ClusterId, c => c.Destinations!.Values.Single().Address);

        // A cluster id joins the service type, the subtype (default when none) and, where the
        // step's condition names it, the service name, then the minimum version; the values
        // expected here are the destinations each cluster must pick.
        Assert.Equal("http://h4/v4", clusters["ORDERS_default_3"]);
        Assert.Equal("http://h2", clusters["ORDERS_default_1"]);
        Assert.Equal("http://h4/v4", clusters["ORDERS_eu_1"]);
        Assert.Equal("http://green", clusters["TENANTED_default_green_1"]);
        // Instances with no name or an empty name share the cluster with an empty name part, hence
        // the double underscore.
        Assert.Equal("http://nameless", clusters["TENANTED_default__1"]);
        // LEGACY asks for version 2 and its only instance has no version, so no cluster is made
        // for it.
        Assert.DoesNotContain("LEGACY_default_2", clusters.Keys);
        var mappings = YarpClusterConfigLoader.ClusterMappings;
        // Asking for version 1 resolves to the version-3 cluster, which also satisfies it.
        Assert.Equal("ORDERS_default_3", ProxyForwardHelper.ResolveClusterIdForVersion("ORDERS", 1, "default", mappings));
        // A null subtype is treated as default, and the service name picks blue's cluster.
        Assert.Equal("TENANTED_default_blue_1", ProxyForwardHelper.ResolveClusterIdForVersion("TENANTED", 1, null!, mappings, null, "blue"));
        // No cluster satisfies version 5, so resolution throws ArgumentException.
        Assert.Throws<ArgumentException>(() => ProxyForwardHelper.ResolveClusterIdForVersion("ORDERS", 5, "default", mappings));

        // A refresh that fails halfway leaves the mappings of the last one that worked.
        Assert.ThrowsAny<Exception>(() => loader.GenerateClusterConfigs(new() { ["ORDERS"] = [new AddressModel { UniqueKey = "no-addresses" }] }, provider));
        Assert.Equal("ORDERS_default_3", ProxyForwardHelper.ResolveClusterIdForVersion("ORDERS", 1, "default", YarpClusterConfigLoader.ClusterMappings));
    }

    [Fact]
    public async Task TheDagRunsStepsAfterTheirDependenciesAndRefusesCyclesAndUnknownSteps()
    {
        var order = new ConcurrentQueue<string>();
        // Each action waits 20 ms before recording its id, so a step that started before its
        // dependencies had finished would show up in the recorded order.
        PipelineStepNode Node(string id, params string[] dependsOn) => new()
        {
            Id = id, DependsOn = dependsOn.ToList(), Action = async () =>
            {
                await Task.Delay(20);
                order.Enqueue(id);
            }
        };

        // The nodes are given out of order; c waits for a and b, and b waits for a, so a, b, c is
        // the only valid run order.
        await new DagExecutor([Node("c", "a", "b"), Node("a"), Node("b", "a")]).ExecuteAsync();

        Assert.Equal(["a", "b", "c"], order);
        // A cycle is refused when the executor is built, before anything runs.
        Assert.Throws<InvalidOperationException>(() => new DagExecutor([Node("a", "b"), Node("b", "a")]));
        // A dependency on an id that is not in the list is refused in the same way.
        Assert.Throws<InvalidOperationException>(() => new DagExecutor([Node("a", "nowhere")]));
    }

    [Fact]
    public void AStepRunsOnlyWhenItsConditionHoldsAndItsDependenciesSucceeded()
    {
        // The condition is a JSONata expression over the request context, and the step also
        // depends on step d.
        var forward = new Forward { requestId = "s", condition = "$.query.flag = \"on\"", dependsOn = ["d"] };
        const string on = """{"query":{"flag":"on"}}""";
        var succeeded = new Dictionary<string, StepResult> { ["d"] = new() { StatusCode = 204 } };

        // A 204 from d counts as success, so the step runs when the flag is on.
        Assert.True(StepExecutionHelper.ShouldExecuteStep(forward, on, succeeded));
        Assert.False(StepExecutionHelper.ShouldExecuteStep(forward, """{"query":{"flag":"off"}}""", succeeded));
        // A 404 from d blocks the step even though its condition holds.
        Assert.False(StepExecutionHelper.ShouldExecuteStep(forward, on, new() { ["d"] = new() { StatusCode = 404 } }));
        // A dependency with no result at all blocks the step as well.
        Assert.False(StepExecutionHelper.ShouldExecuteStep(forward, on, new()));
    }

    [Fact]
    public void AResponseCodeMappingAppliesOnlyWithinTheHttpRange()
    {
        static HttpContext Answered(string body)
        {
            var context = new DefaultHttpContext();
            // The response body stream holds the step's answer, which the mapping is evaluated
            // against.
            context.Response.Body = new MemoryStream(Encoding.UTF8.GetBytes(body));
            return context;
        }
        // The expression gives 201 for state "created" and 700 for any other state.
        var forward = new Forward { requestId = "s", mapping = new Mapping { responseCode = "$.state = \"created\" ? 201 : 700" } };

        Assert.Equal("201", StepExecutionHelper.GetStepResponseCode(Answered("""{"state":"created"}"""), forward));
        // 700 lies outside the HTTP status range, so the result falls back to 200.
        Assert.Equal("200", StepExecutionHelper.GetStepResponseCode(Answered("""{"state":"other"}"""), forward));
        // A body that is not JSON also gives 200.
        Assert.Equal("200", StepExecutionHelper.GetStepResponseCode(Answered("not json"), forward));
    }

    [Fact]
    public void TheSchemaAcceptsTheSampleServiceAndRejectsABrokenOne()
    {
        // A fresh temp folder holds only the copied sample service file.
        var folder = Directory.CreateTempSubdirectory("calnevia-schema").FullName;
        var schema = Path.Combine(StackFixture.Root, "src/CalneVia.WebApi/configschema.json");
        File.Copy(Path.Combine(StackFixture.Root, "src/CalneVia.WebApi/config/solution/services/sample.v1.json"), Path.Combine(folder, "sample.v1.json"));

        Assert.True(JsonSchemaValidator.ValidateServiceConfigurations(folder, schema));

        File.WriteAllText(Path.Combine(folder, "broken.v1.json"), """{ "routes": [ { "request": { "path": 5 }, "forward": [] } ] }""");
        // A single file that breaks the schema, here one with a numeric path, makes the whole
        // folder fail.
        Assert.False(JsonSchemaValidator.ValidateServiceConfigurations(folder, schema));
        Assert.False(JsonSchemaValidator.ValidateJson("""{ "routes": "none" }""", Newtonsoft.Json.Schema.JSchema.Parse(File.ReadAllText(schema)), out var errors));
        // ValidateJson hands back the error messages in errors, and one of them names routes,
        // which is given as a string here.
        Assert.Contains(errors, error => error.Contains("routes"));
    }
}
