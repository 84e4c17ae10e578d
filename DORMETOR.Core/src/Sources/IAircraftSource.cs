using DORMETOR.Core.Model;

namespace DORMETOR.Core.Sources;

/// <summary>A live aircraft: a simulator link or the built-in simulation. Started once, disposed to stop.</summary>
public interface IAircraftSource : IAsyncDisposable
{
    string Id { get; }
    string DisplayName { get; }
    bool IsConnected { get; }
    string StatusText { get; }
    AircraftState? Latest { get; }
    event EventHandler<AircraftState>? Updated;
    Task StartAsync(CancellationToken cancellationToken);
}
