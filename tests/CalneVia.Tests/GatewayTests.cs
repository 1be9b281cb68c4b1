/*
 * Drives the started gateway over HTTP through the shared "stack" fixture, which supplies the
 * gateway and registry clients, backend ports, signed tokens and a log of the paths the backends
 * were hit on. Each test sends requests as a client would and checks the JSON answer, whose
 * Results object holds one entry per step keyed by step name, with the backend's echo of what it
 * received under Result. Tests that count backend calls put a fresh Guid in the path so that hits
 * left by other tests cannot match.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Xunit;

namespace CalneVia.Tests;

/// <summary>
/// The started gateway, used as its users do.
/// </summary>
[Collection("stack")]
public class GatewayTests(StackFixture stack)
{
    /// <summary>
    /// Reads the whole body as text before parsing, so a body that is not JSON throws here and
    /// fails the test at the call rather than at a later assertion.
    /// </summary>
    private static async Task<JsonNode> JsonAsync(HttpResponseMessage response) => JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

    /// <summary>
    /// Marks the body as UTF-8 application/json so that the gateway treats it as JSON when it maps
    /// bodies and headers.
    /// </summary>
    private static HttpContent Json(string json) => new StringContent(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task HealthCheckAnswersWithTheDiscoveryTime()
    {
        var health = await JsonAsync(await stack.Gateway.GetAsync("/HealthCheck"));

        Assert.True(health["status"]!.GetValue<bool>());
        // The reported callback time must lie within ten minutes of the local clock, which shows
        // that service discovery ran after the gateway started.
        Assert.True(health["lastServiceDiscoveryCallbackTime"]!.GetValue<DateTime>() > DateTime.Now.AddMinutes(-10));
    }

    [Fact]
    public async Task AServiceFileThatBreaksTheSchemaStopsTheStart()
    {
        // The route's request lists methods but gives no path, so this service file should fail
        // schema validation before the gateway starts listening.
        var folder = stack.GatewayFolder("broken", """{ "routes": [ { "request": { "methods": [ "GET" ] }, "forward": [] } ] }""");
        var output = new StringBuilder();
        // The process output is collected into the builder so that the name of the failing file
        // can be checked afterwards.
        var process = stack.StartGatewayProcess(folder, StackFixture.FreePort(), new(), "", output);

        Assert.True(process.WaitForExit(60000));
        // The timed wait proves the process exits within a minute; this untimed wait also lets
        // redirected output finish arriving before the builder is read.
        process.WaitForExit();
        Assert.Equal(1, process.ExitCode);
        Assert.Contains("broken.v1.json", output.ToString());
    }

    [Fact]
    public async Task ASignedTokenReachesTheBackendWithItsClaimsAsHeaders()
    {
        // The fixture's default token is used; the backend echoes back the headers it received,
        // including the X- headers the gateway built from the token's claims.
        var answer = await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/orders/5"));
        var headers = answer["Results"]!["order"]!["Result"]!["headers"]!;
        Assert.Equal("portal", headers["X-Client-Id"]!.ToString());
        Assert.Equal("alice", headers["X-Username"]!.ToString());
        Assert.Equal("user", headers["X-Auth-Type"]!.ToString());
        // Several roles or permissions arrive as one comma-joined header value.
        Assert.Equal("admin,user", headers["X-Roles"]!.ToString());
        Assert.Equal("orders.read,orders.write", headers["X-Permissions"]!.ToString());

        // A token for the service-account-sync client changes X-Auth-Type to service-account.
        var serviceAccount = await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/orders/5", token: await stack.TokenAsync("service-account-sync")));
        Assert.Equal("service-account", serviceAccount["Results"]!["order"]!["Result"]!["headers"]!["X-Auth-Type"]!.ToString());
    }

    [Fact]
    public async Task RequestsWithoutAValidTokenAreRefused()
    {
        var token = await stack.TokenAsync();
        var parts = token.Split('.');
        // Keeps the real header and signature but swaps in a different payload, so the signature
        // no longer matches it; the base64 padding is trimmed because JWT segments carry none.
        var forged = $"{parts[0]}.{Convert.ToBase64String(Encoding.UTF8.GetBytes("""{"preferred_username":"mallory"}""")).TrimEnd('=')}.{parts[2]}";

        Assert.Equal(HttpStatusCode.Unauthorized, (await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/orders/5", token: "")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/orders/5", token: forged)).StatusCode);
        // A negative expiresIn gives a token that has already expired.
        Assert.Equal(HttpStatusCode.Unauthorized, (await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/orders/5", token: await stack.TokenAsync(expiresIn: -60))).StatusCode);
        // On an /api path a token in the access_token query parameter is refused; the next test
        // shows that a hub path accepts it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await stack.SendAsync(stack.Gateway, HttpMethod.Get, $"/api/orders/5?access_token={token}", token: "")).StatusCode);
    }

    [Fact]
    public async Task ATokenIsAlsoReadFromTheCookieAndOnHubPathsFromTheQuery()
    {
        var token = await stack.TokenAsync();
        var withCookie = new HttpRequestMessage(HttpMethod.Get, "/api/orders/5");
        // Sent through the client itself rather than stack.SendAsync, so the token travels only in
        // the access_token cookie.
        withCookie.Headers.Add("Cookie", $"access_token={token}");

        Assert.Equal(HttpStatusCode.OK, (await stack.Gateway.SendAsync(withCookie)).StatusCode);
        // On a /hubs path the access_token query parameter is enough to pass.
        Assert.Equal(HttpStatusCode.OK, (await stack.SendAsync(stack.Gateway, HttpMethod.Get, $"/hubs/orders/5?access_token={token}", token: "")).StatusCode);
    }

    [Fact]
    public async Task ATwoStepRouteAnswersWithTheCombinedResult()
    {
        var response = await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/orders/7");
        var answer = await JsonAsync(response);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The two steps run one after the other, and Message joins each step's name and status in
        // that order.
        Assert.Equal("Order is Success,Customer is Success", answer["Message"]!.ToString());
        Assert.Equal("/orders/7", answer["Results"]!["order"]!["Result"]!["path"]!.ToString());
        // The customer step's path, with c-7 and from=7, is built from the order step's context,
        // and the call lands on the customers backend's port.
        Assert.Equal("/customers/c-7?from=7", answer["Results"]!["customer"]!["Result"]!["path"]!.ToString());
        Assert.Equal(stack.CustomersPort, answer["Results"]!["customer"]!["Result"]!["port"]!.GetValue<int>());
        // The route copies a value from the combined result into the X-Order-Total response header
        // of the gateway's answer.
        Assert.Equal("42", response.Headers.GetValues("X-Order-Total").Single());

        // Two entries of one forward group are two steps, each sent once.
        var id = Guid.NewGuid().ToString("N");
        var pair = await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Get, $"/api/pair/{id}"));
        // The two steps may finish in either order, so the parts of the message are sorted before
        // they are compared.
        Assert.Equal("left is Success,right is Success", string.Join(",", pair["Message"]!.ToString().Split(',').Order()));
        // Counting hits that end in this run's fresh id shows that each step reached its backend
        // exactly once.
        Assert.Equal(1, stack.Hits.Count(hit => hit.EndsWith($"/left/{id}")));
        Assert.Equal(1, stack.Hits.Count(hit => hit.EndsWith($"/right/{id}")));
    }

    [Fact]
    public async Task AMappedJsonBodyAndHeaderReachTheBackend()
    {
        var answer = await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Post, "/api/echo/9", Json("""{"id": 5}""")));
        var result = answer["Results"]!["echo"]!["Result"]!;

        // The mapping builds a new body from the request body's id, 5, and the path segment 9,
        // which stays a string.
        Assert.Equal("""{"orderId":5,"pathId":"9"}""", result["sent"]!.ToString());
        // The route changes the method sent to the backend from POST to PUT.
        Assert.Equal("PUT", result["method"]!.ToString());
        Assert.Equal("5", result["mapped"]!.ToString());
    }

    [Fact]
    public async Task AMappedFormReachesTheBackend()
    {
        // The route's form mapping is expected to drop "other" and add extra=x.
        var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "bob", ["other"] = "1" });
        var result = (await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Post, "/api/form", form)))["Results"]!["form"]!["Result"]!;

        Assert.Equal("name=bob&extra=x", result["body"]!.ToString());
        Assert.StartsWith("application/x-www-form-urlencoded", result["contentType"]!.ToString());
    }

    [Fact]
    public async Task TheRouteMappedBodyIsWhatTheStepReceivesAndTheRouteMapsTheAnswer()
    {
        var answer = await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Post, "/api/wrapped", Json("""{"a": {"x": 1}}""")));

        // The route maps the step's answer into its own lower-case message and received fields
        // instead of the usual envelope, and received shows that the step got a's value wrapped
        // under "wrapped".
        Assert.Equal("Raw is Success", answer["message"]!.ToString());
        Assert.Equal("""{"wrapped":{"x":1}}""", answer["received"]!.ToString());
    }

    [Fact]
    public async Task StepsAreSkippedOnAFalseConditionOrAFailedDependencyAndStatusesAreMapped()
    {
        // With flag=off the flagged step's condition is false, so that step leaves no entry in
        // Results.
        var response = await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/steps?flag=off");
        var results = (await JsonAsync(response))["Results"]!.AsObject();

        // Only the mapped and missing steps leave results, so a step whose dependency failed is
        // skipped as well.
        Assert.Equal(new[] { "mapped", "missing" }, results.Select(r => r.Key).Order());
        Assert.Equal(202, results["mapped"]!["StatusCode"]!.GetValue<int>());
        // The overall status may be either 202 or 404, so the test does not fix which step's
        // status becomes the gateway's answer.
        Assert.Contains(response.StatusCode, new[] { HttpStatusCode.Accepted, HttpStatusCode.NotFound });

        var flagged = (await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/steps?flag=on")))["Results"]!.AsObject();
        Assert.Contains("flagged", flagged.Select(r => r.Key));
    }

    [Fact]
    public async Task FailuresEndInA500()
    {
        // Both routes are expected to fail inside the gateway, and either failure ends in a 500.
        Assert.Equal(HttpStatusCode.InternalServerError, (await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/down")).StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, (await stack.SendAsync(stack.Gateway, HttpMethod.Get, "/api/unknown")).StatusCode);
    }

    [Fact]
    public async Task ARepeatedStepIsServedFromTheCacheUntilItExpires()
    {
        // A fresh Guid makes both the cached entry and the hit count unique to this run.
        var path = $"/api/cached/{Guid.NewGuid():N}";
        // The backend receives the path without the /api prefix, so hits are matched against that
        // form.
        int BackendCalls() => stack.Hits.Count(hit => hit.EndsWith(path.Replace("/api", "")));

        var first = await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Get, path));
        var second = await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Get, path));

        Assert.Equal(path.Replace("/api", ""), first["Results"]!["cachedorder"]!["Result"]!["seen"]!.ToString());
        // The second answer is identical because it is served from the cache, as the single
        // backend call below confirms.
        Assert.Equal(first.ToJsonString(), second.ToJsonString());
        Assert.Equal(1, BackendCalls());

        // Waiting 3.5 seconds is meant to outlast the cached entry, so the next request has to
        // reach the backend again.
        await Task.Delay(3500);
        await stack.SendAsync(stack.Gateway, HttpMethod.Get, path);
        Assert.Equal(2, BackendCalls());
    }

    [Fact]
    public async Task APassthroughRouteAnswersWithTheBackendsAnswerAsItIs()
    {
        var response = await stack.SendAsync(stack.Gateway, HttpMethod.Post, "/api/files/a/b.txt?x=1", Json("""{"raw": true}"""));
        var answer = await JsonAsync(response);

        // The X-Backend header from the orders backend shows that its own response headers come
        // through unchanged.
        Assert.Equal(stack.OrdersPort.ToString(), response.Headers.GetValues("X-Backend").Single());
        Assert.Equal("POST", answer["method"]!.ToString());
        // The rest of the path, the query and the raw body text reach the backend unchanged, and
        // the answer has no Results envelope.
        Assert.Equal("/files/a/b.txt?x=1", answer["path"]!.ToString());
        Assert.Equal("""{"raw": true}""", answer["body"]!.ToString());
    }

    [Fact]
    public async Task APluginMapsTheStepsRequestAndResponse()
    {
        var result = (await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Post, "/api/plugin/envelope", Json("""{"id": 3}"""))))["Results"]!["plugin"]!["Result"]!;

        Assert.Equal("application/json", result["contentType"]!.ToString());
        // The plugin wraps the request body under fromPlugin together with its configured value,
        // and the backend sees application/json.
        Assert.Equal("""{"fromPlugin":{"id":3},"config":"envelope-config"}""", result["wrapped"]!["body"]!.ToString());

        var text = (await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Post, "/api/plugin/text/1", Json("""{"id": 3}"""))))["Results"]!["text"]!["Result"]!;
        // The text plugin's answer is not JSON, so it appears as rawContent, starting with the
        // TEXT: prefix and then the JSON body.
        Assert.StartsWith("TEXT:{", text["rawContent"]!.ToString());

        var absent = (await JsonAsync(await stack.SendAsync(stack.Gateway, HttpMethod.Post, "/api/plugin/absent/1", Json("""{"id": 3}"""))))["Results"]!["absent"]!["Result"]!;
        // When the named plugin is absent, the step still goes ahead, and the original body comes
        // back under fallback.
        Assert.Equal("""{"id": 3}""", absent["fallback"]!.ToString());
    }

    [Fact]
    public async Task ABackendPublishedToTheRegistryIsReachedAndTheGatewayIsListed()
    {
        // The registry-mode gateway finds the inventory backend through the registry rather than
        // through local settings.
        var answer = await JsonAsync(await stack.SendAsync(stack.RegistryGateway, HttpMethod.Get, "/api/stock/4"));
        var listed = await JsonAsync(await stack.Registry.GetAsync("/api/v1/serviceregistry/serviceaddress/CalneVia"));

        Assert.Equal(stack.InventoryPort, answer["Results"]!["stock"]!["Result"]!["port"]!.GetValue<int>());
        // The registry-mode gateway publishes itself as CalneVia, and the first address of its
        // first entry is its own loopback URL.
        Assert.Equal($"http://127.0.0.1:{stack.RegistryGateway.BaseAddress!.Port}", listed["serviceAddressDataModels"]![0]!["addresses"]![0]!["value"]!.ToString());
    }
}
