/*
 * Contract for a single asynchronous PublishAsync operation with no arguments.
 */
namespace CalneVia.Infrastructure.Interfaces;

public interface IServiceDiscoveryPublisher
{
    Task PublishAsync();
}
