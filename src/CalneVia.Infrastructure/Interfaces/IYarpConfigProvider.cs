/*
 * Extends YARP's IProxyConfigProvider with ServiceModel entries keyed by string and a way to
 * supply new cluster configurations.
 */
using System.Collections.Generic;
using CalneVia.Application.Models;
using Yarp.ReverseProxy.Configuration;

namespace CalneVia.Infrastructure.Interfaces;

public interface IYarpConfigProvider : IProxyConfigProvider
{
    Dictionary<string, ServiceModel> ServiceModels { get; }
    void UpdateClusters(IReadOnlyList<ClusterConfig> clusters);
}
