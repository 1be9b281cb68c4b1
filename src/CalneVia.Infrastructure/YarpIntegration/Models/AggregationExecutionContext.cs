using Microsoft.AspNetCore.Http;
using CalneVia.Application.Models;
using Yarp.ReverseProxy.Configuration;

namespace CalneVia.Infrastructure.YarpIntegration.Models;

/// <summary>
///     Encapsulates all relevant data and state available during the execution
///     and transformation of an aggregation pipeline in an API Gateway.
/// </summary>
public class AggregationExecutionContext
{
    /// <summary>
    ///     The original <see cref="HttpContext" /> received from the client request.
    ///     Contains headers, cookies, query strings, and metadata for transformation.
    /// </summary>
    public HttpContext OriginalContext { get; set; } = null!;

    /// <summary>
    ///     The reverse proxy configuration for the current service,
    ///     used to resolve downstream clusters and upstream destinations.
    /// </summary>
    public IProxyConfig ProxyConfig { get; set; } = null!;

    /// <summary>
    ///     The original request body as a string (if any).
    ///     Used as the primary source of data for transformation.
    /// </summary>
    public string OriginalRequestBody { get; set; } = string.Empty;

    /// <summary>
    ///     The route configuration that applies to the current request.
    /// </summary>
    public Route? RouteConfig { get; set; } = null!;

    /// <summary>
    ///     The unique key identifying the downstream service to which requests should be forwarded.
    /// </summary>
    public string ServiceKey { get; set; } = string.Empty;

    /// <summary>
    ///     Mapping of requestId -> Forward definitions.
    ///     Defines how each downstream service should be called,
    ///     including upstream resolution, request/response transforms,
    ///     and plugin or consolidation behaviors.
    /// </summary>
    public Dictionary<string, Forward> Forwards { get; set; } = new();

    /// <summary>
    ///     Mapping of requestId -> StepResult objects.
    ///     Stores the transformed responses of each downstream call,
    ///     to be used by subsequent steps or final consolidation.
    /// </summary>
    public Dictionary<string, StepResult> Results { get; set; } = new();

    /// <summary>
    ///     Mapping of requestId -> Hashed input Cache Keys for each downstream call to services.
    ///     For subsequent steps or final consolidation.
    /// </summary>
    public Dictionary<string, string> RequestIdToHashKey { get; set; } = new();
}
