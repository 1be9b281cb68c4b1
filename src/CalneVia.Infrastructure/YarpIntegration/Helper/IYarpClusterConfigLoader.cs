/*
 * Contract that builds a list of YARP ClusterConfig objects from a concurrent map of string keys
 * to address lists, given a config provider.
 */
using System.Collections.Concurrent;
using CalneVia.Infrastructure.Interfaces;
using CalleTo.Model;
using Yarp.ReverseProxy.Configuration;

namespace CalneVia.Infrastructure.YarpIntegration.Helper;

public interface IYarpClusterConfigLoader
{
    List<ClusterConfig> GenerateClusterConfigs(
        ConcurrentDictionary<string, List<AddressModel>> services,
        IYarpConfigProvider configProvider);
}
