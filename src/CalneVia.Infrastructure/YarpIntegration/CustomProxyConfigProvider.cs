/*
 * Keeps YARP's route and cluster configuration in memory. UpdateClusters builds a new snapshot
 * that keeps the current routes and swaps in the given clusters. It then cancels the old
 * snapshot's change token, so YARP calls GetConfig again and gets the new snapshot.
 */
using Microsoft.Extensions.Primitives;
using CalneVia.Infrastructure.Interfaces;
using Yarp.ReverseProxy.Configuration;
using CalneVia.Application.Models;
using Drarano.Core.Interfaces;
using Drarano.Core.Logger;

namespace CalneVia.Infrastructure.YarpIntegration;

public class CustomProxyConfigProvider : IYarpConfigProvider, IProxyConfigProvider
{
    private sealed class CustomMemoryConfig : IProxyConfig
    {

        private static readonly ILogger _logger = new Logger(typeof(CustomMemoryConfig));

        public IReadOnlyList<RouteConfig> Routes { get; }
        public IReadOnlyList<ClusterConfig> Clusters { get; }

        public IChangeToken ChangeToken { get; private set; }

        private CancellationTokenSource _cts = new();

        public CustomMemoryConfig(IReadOnlyList<RouteConfig> routes, IReadOnlyList<ClusterConfig> clusters)
        {
            Routes = routes;
            Clusters = clusters;
            ChangeToken = new CancellationChangeToken(_cts.Token);
        }

        /// <summary>
        /// The new source and token are installed before the old source is cancelled. Cancelling
        /// fires the token YARP already holds, and anything reading ChangeToken afterwards gets one
        /// that is still live.
        /// </summary>
        internal void SignalChange()
        {
            try
            {
                var oldCts = _cts;
                _cts = new CancellationTokenSource();
                ChangeToken = new CancellationChangeToken(_cts.Token);
                oldCts.Cancel();
                _logger.Info("Informing Yarp about Route and Cluster configuration change");
            }
            catch (Exception e)
            {
                _logger.Error("Error in signaling configuration change", e);
            }
        }
    }

    public Dictionary<string, ServiceModel>? ServiceModels { get; set; }

    /// <summary>
    /// Until the first UpdateClusters call, YARP sees empty route and cluster lists.
    /// </summary>
    private CustomMemoryConfig _inMemoryRouteClusterConfig = new([], []);

    public CustomProxyConfigProvider(Dictionary<string, ServiceModel> serviceModels)
    {
        try
        {
            ServiceModels = serviceModels;
            _logger.Info("CustomProxyConfigProvider initialized");
        }
        catch (Exception e)
        {
            _logger.Error("Error initializing CustomProxyConfigProvider: " + e.Message);
            Console.WriteLine("Error initializing CustomProxyConfigProvider: " + e.Message);
        }
    }

    public IProxyConfig GetConfig() => _inMemoryRouteClusterConfig;

    private static readonly ILogger _logger = new Logger(typeof(CustomProxyConfigProvider));

    public void UpdateClusters(IReadOnlyList<ClusterConfig> clusters)
    {
        try
        {
            // The new snapshot is stored before the old one signals. A GetConfig call triggered by
            // the signal therefore already returns the new clusters. Exceptions are logged here
            // and not passed to the caller.
            var oldConfig = _inMemoryRouteClusterConfig;
            _inMemoryRouteClusterConfig = new CustomMemoryConfig(oldConfig.Routes, clusters);
            oldConfig.SignalChange();
        }
        catch (Exception ex)
        {
            _logger.Error("Error updating clusters: " + ex.Message);
        }
    }
}
