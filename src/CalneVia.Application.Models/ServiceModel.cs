/*
 * Configuration model for service routing: a ServiceModel holds routes, each route matches a
 * Request path and methods and lists Forward steps, and each Forward wraps an InnerForward target
 * with optional mapping, cache and dependsOn settings. StepResult carries one step's status code,
 * JSON result and headers. The second namespace declares interfaces for app settings, a key-value
 * cache, address publishing and the last discovery callback time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using CalneVia.Application;

namespace CalneVia.Application.Models
{
    public class Forward
    {
        public string? serviceSubtype { get; set; }
        public string? requestId { get; set; }
        public string? description { get; set; }
        public string? condition { get; set; }
        public int minServiceVersion { get; set; }
        /// <summary>
        /// Null when not supplied; unlike PipelineStepNode.DependsOn, no empty list is created.
        /// </summary>
        public List<string>? dependsOn { get; set; }
        public List<Cache>? cache { get; set; }
        public Mapping? mapping { get; set; }
        /// <summary>
        /// Non-nullable but without an initializer, so it stays null until assigned.
        /// </summary>
        public InnerForward forward { get; set; }

    }

    public class InnerForward
    {
        public string? path { get; set; }
        public string? method { get; set; }
        public string? protocol { get; set; }
        public string? condition { get; set; }
        public List<Header>? headers { get; set; }
    }

    public class Header
    {
        public string? key { get; set; }
        public string? value { get; set; }

    }

    public class Cache
    {
        /// <summary>
        /// key and valuePath start as empty strings rather than null.
        /// </summary>
        public string key { get; set; } = string.Empty;
        public string? expiresIn { get; set; }
        public string? expiresAt { get; set; }
        public string valuePath { get; set; } = string.Empty;



    }

    public class Mapping
    {
        public string? request { get; set; }
        public string? response { get; set; }
        public string? requestHeader { get; set; }
        public string? responseHeader { get; set; }
        public string? responseCode { get; set; }
        public string? plugin { get; set; }
        public string? handler { get; set; }
    }

    public class Request
    {
        public string? path { get; set; }
        public List<string>? methods { get; set; }
    }

    /// <summary>
    /// Top-level service entry; routes stays null when not supplied.
    /// </summary>
    public class ServiceModel
    {
        public int minServiceVersion { get; set; }
        public string? LoadBalancingPolicy { get; set; }
        public int timeoutMs { get; set; }
        public List<Route>? routes { get; set; }
    }

    public class Route
    {
        public Request request { get; set; }
        public Mapping mapping { get; set; }
        /// <summary>
        /// Each element maps names to Forward steps, so one element may carry several named steps.
        /// </summary>
        public List<Dictionary<string, Forward>>? forward { get; set; }
    }

    public class StepResult
    {
        public int StatusCode { get; set; }

        public JsonNode? Result { get; set; }
        public Dictionary<string, string>? Headers { get; set; }

    }
}

namespace CalneVia.Application.Interfaces
{
    public interface IAppConfiguration
    {
        string GetInstanceId();
        string GetBasePath();
        string GetListenerUrl();
        int GetPort();

    }

    public interface ICacheService
    {
        Task<T?> GetAsync<T>(string key);
        /// <summary>
        /// expiry is optional and defaults to null; how null and the number are treated is up to
        /// the implementation.
        /// </summary>
        Task SetAsync<T>(string key, T value, int? expiry = null);
        Task RemoveAsync(string key);
        IEnumerable<string> GetAllKeys();
        Dictionary<string, object> GetAllKeyValuePairs();
    }

    public interface IServiceDiscoveryService
    {
        Task PublishAddresses();
    }

    public interface IServiceDiscoveryState
    {
        DateTime? LastCallbackTime { get; set; }
    }
}
