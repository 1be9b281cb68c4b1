/*
 * Holds the two route files as JSON text, which StackFixture.GatewayFolder writes into
 * config/solution/services of a gateway folder as "{name}.v1.json". FileGateway goes to the
 * gateway that discovers services from the discovery file, which lists ORDERS, CUSTOMERS and DOWN.
 * RegistryGateway goes to the gateway that reads the registry, where the fixture publishes
 * INVENTORY. Each route gives a request path and its methods, then forward steps keyed by service
 * type, each step named by requestId and given a forward path built from $ expressions over the
 * incoming request.
 */
namespace CalneVia.Tests;

/// <summary>
/// The service files of the test gateways.
/// </summary>
public static class TestServices
{
    /// <summary>
    /// The backends echo each request, so the routes exercise distinct behaviours. /api/orders/{id}
    /// feeds the order's customerId, c-{id}, into a dependent CUSTOMERS step. /api/pair puts two
    /// services in one forward entry. /api/steps combines a responseCode expression (/orders/1
    /// returns total 42), a query condition, a 404 from /missing and a step depending on it. The
    /// plugin routes name SamplePlugin, which is copied into the plugins folder, and NoSuchPlugin,
    /// which is not. /api/down targets DOWN, on a port nothing listens on, and /api/unknown names
    /// NOWHERE, absent from the discovery file.
    /// </summary>
    public const string FileGateway = """
        { "routes": [
          { "request": { "path": "/api/orders/{id}", "methods": [ "GET" ] },
            "mapping": { "responseHeader": "{\"X-Order-Total\": $string(Results.order.Result.total)}" },
            "forward": [
              { "ORDERS": { "requestId": "order", "description": "Order", "minServiceVersion": 1, "forward": { "path": "/orders/$.pathParams.id" } } },
              { "CUSTOMERS": { "requestId": "customer", "description": "Customer", "minServiceVersion": 1, "dependsOn": [ "order" ],
                               "forward": { "path": "/customers/$.dependsOn.order.customerId?from=$.pathParams.id" } } } ] },
          { "request": { "path": "/api/pair/{id}", "methods": [ "GET" ] },
            "forward": [ { "ORDERS": { "requestId": "left", "minServiceVersion": 1, "forward": { "path": "/left/$.pathParams.id" } },
                           "CUSTOMERS": { "requestId": "right", "minServiceVersion": 1, "forward": { "path": "/right/$.pathParams.id" } } } ] },
          { "request": { "path": "/hubs/orders/{id}", "methods": [ "GET" ] },
            "forward": [ { "ORDERS": { "requestId": "hub", "minServiceVersion": 1, "forward": { "path": "/orders/$.pathParams.id" } } } ] },
          { "request": { "path": "/api/echo/{id}", "methods": [ "POST" ] },
            "forward": [ { "ORDERS": { "requestId": "echo", "minServiceVersion": 1, "forward": { "path": "/echo/$.pathParams.id", "method": "PUT" },
                "mapping": { "request": "{\"orderId\": $.body.id, \"pathId\": $.pathParams.id}", "requestHeader": "{\"X-Mapped\": $string($.body.id)}",
                             "response": "{\"sent\": $.responseBody.body, \"method\": $.responseBody.method, \"mapped\": $.responseBody.headers.`X-Mapped`}" } } } ] },
          { "request": { "path": "/api/form", "methods": [ "POST" ] },
            "forward": [ { "ORDERS": { "requestId": "form", "minServiceVersion": 1, "forward": { "path": "/form" },
                "mapping": { "request": "{\"name\": $.form.name, \"extra\": \"x\"}" } } } ] },
          { "request": { "path": "/api/wrapped", "methods": [ "POST" ] },
            "mapping": { "request": "{\"wrapped\": $.a}", "response": "{\"message\": Message, \"received\": Results.raw.Result.body}" },
            "forward": [ { "ORDERS": { "requestId": "raw", "description": "Raw", "minServiceVersion": 1, "forward": { "path": "/raw" } } } ] },
          { "request": { "path": "/api/steps", "methods": [ "GET" ] },
            "forward": [
              { "ORDERS": { "requestId": "mapped", "description": "Mapped", "minServiceVersion": 1, "forward": { "path": "/orders/1" },
                            "mapping": { "responseCode": "$.total = 42 ? 202 : 200" } } },
              { "ORDERS": { "requestId": "flagged", "description": "Flagged", "condition": "$.query.flag = \"on\"", "minServiceVersion": 1, "forward": { "path": "/orders/2" } } },
              { "ORDERS": { "requestId": "missing", "description": "Missing", "minServiceVersion": 1, "forward": { "path": "/missing" } } },
              { "CUSTOMERS": { "requestId": "after", "description": "After", "dependsOn": [ "missing" ], "minServiceVersion": 1, "forward": { "path": "/customers/x" } } } ] },
          { "request": { "path": "/api/cached/{id}", "methods": [ "GET" ] },
            "forward": [ { "ORDERS": { "requestId": "cachedorder", "minServiceVersion": 1, "forward": { "path": "/cached/$.pathParams.id" },
                "cache": [ { "key": "seen", "valuePath": "$.responseBody.path", "expiresIn": "3" } ],
                "mapping": { "response": "{\"seen\": $.cacheKeys.cachedorder.seen}" } } } ] },
          { "request": { "path": "/api/files/{**catch-all}", "methods": [ "GET", "POST" ] },
            "mapping": { "handler": "passthrough" },
            "forward": [ { "ORDERS": { "requestId": "files", "minServiceVersion": 1, "forward": { "path": "/files/{**catch-all}" } } } ] },
          { "request": { "path": "/api/plugin/{handler}", "methods": [ "POST" ] },
            "forward": [ { "ORDERS": { "requestId": "plugin", "minServiceVersion": 1, "forward": { "path": "/plugin" },
                "mapping": { "plugin": "SamplePlugin", "handler": "EnvelopeMapper", "request": "envelope-config" } } } ] },
          { "request": { "path": "/api/plugin/text/{id}", "methods": [ "POST" ] },
            "forward": [ { "ORDERS": { "requestId": "text", "minServiceVersion": 1, "forward": { "path": "/plugin" },
                "mapping": { "plugin": "SamplePlugin", "handler": "TextMapper", "request": "x" } } } ] },
          { "request": { "path": "/api/plugin/absent/{id}", "methods": [ "POST" ] },
            "forward": [ { "ORDERS": { "requestId": "absent", "minServiceVersion": 1, "forward": { "path": "/plugin" },
                "mapping": { "plugin": "NoSuchPlugin", "request": "x", "response": "{\"fallback\": $.responseBody.body}" } } } ] },
          { "request": { "path": "/api/down", "methods": [ "GET" ] },
            "forward": [ { "DOWN": { "requestId": "down", "minServiceVersion": 1, "forward": { "path": "/x" } } } ] },
          { "request": { "path": "/api/unknown", "methods": [ "GET" ] },
            "forward": [ { "NOWHERE": { "requestId": "nowhere", "minServiceVersion": 1, "forward": { "path": "/x" } } } ] }
        ] }
        """;

    /// <summary>
    /// A single route, GET /api/stock/{id}, sends each request to INVENTORY with a forward path
    /// built from the id path parameter. The fixture publishes INVENTORY to the registry as
    /// inventory-1, at the third backend's port, before this gateway starts. Because that backend
    /// echoes port and path, a test can see from the reply which address the registry lookup
    /// produced.
    /// </summary>
    public const string RegistryGateway = """
        { "routes": [
          { "request": { "path": "/api/stock/{id}", "methods": [ "GET" ] },
            "forward": [ { "INVENTORY": { "requestId": "stock", "minServiceVersion": 1, "forward": { "path": "/stock/$.pathParams.id" } } } ] }
        ] }
        """;
}
