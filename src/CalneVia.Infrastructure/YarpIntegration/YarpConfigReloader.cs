/*
 * Pushes a new set of routes and clusters into YARP's in-memory configuration provider and logs
 * the cluster count on success.
 */
using Yarp.ReverseProxy.Configuration;
using Drarano.Core.Interfaces;

namespace CalneVia.Infrastructure.YarpIntegration;

public class YarpConfigReloader
{
    private InMemoryConfigProvider _configProvider;
    private readonly ILogger _logger;
    public YarpConfigReloader(InMemoryConfigProvider configProvider, ILogger logger)
    {
        _configProvider = configProvider;
        _logger = logger.GetInstance(typeof(YarpConfigReloader));
    }

    public void ReloadRoutesAndClusters(IReadOnlyList<RouteConfig> newRoutes,
        IReadOnlyList<ClusterConfig> newClusters)
    {
        try
        {
            // Update replaces the whole configuration rather than merging it, so both lists must
            // be complete. Exceptions are logged and not rethrown.
            _configProvider.Update(newRoutes, newClusters);
            _logger.Info($"Updated Clusters:ClusterCount:{newClusters.Count}");
        }
        catch (Exception e)
        {
            _logger.Error($"An Error Occured when updating the cluster{e}");
        }

    }
}
