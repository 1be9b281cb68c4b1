using CalneVia.Application.Interfaces;

namespace CalneVia.Infrastructure.Services;

/// <summary>
/// The time lives in process memory only: null until set, lost on restart.
/// </summary>
public class InMemoryServiceDiscoveryState : IServiceDiscoveryState
{
    public DateTime? LastCallbackTime { get; set; }
}
