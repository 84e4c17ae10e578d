/*
 * Runs a derived source's RunAsync on a background task and keeps the latest state and connection
 * status for readers on other threads. StartAsync launches it once; derived code reports through
 * Publish and SetStatus; DisposeAsync cancels and awaits the task before releasing the token
 * source.
 */
using DORMETOR.Core.Model;

namespace DORMETOR.Core.Sources;

/// <summary>Base for an in-process source: holds the connection/status bookkeeping and the Updated event.</summary>
public abstract class AircraftSourceBase : IAircraftSource, IAsyncDisposable
{
    private CancellationTokenSource? _cts;
    private Task? _task;
    private volatile AircraftState? _latest;
    private volatile bool _connected;
    private volatile string _statusText = "stopped";

    public abstract string Id { get; }
    public abstract string DisplayName { get; }

    /// <summary>The source life: reconnection loop until cancellation. Publishes through <see cref="Publish"/>.</summary>
    protected abstract Task RunAsync(CancellationToken ct);

    public bool IsConnected => _connected;
    public string StatusText => _statusText;
    public AircraftState? Latest => _latest;
    public event EventHandler<AircraftState>? Updated;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // A second call starts no second loop; after DisposeAsync clears _task, starting again is
        // possible.
        if (_task is not null)
            return Task.CompletedTask;
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // With CancellationToken.None, Task.Run cannot skip the delegate, so RunSafeAsync and its
        // finally run even if the token is already cancelled.
        _task = Task.Run(() => RunSafeAsync(_cts.Token), CancellationToken.None);
        return Task.CompletedTask;
    }

    private async Task RunSafeAsync(CancellationToken ct)
    {
        try
        {
            await RunAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            SetStatus(false, "failed: " + ex.Message);
        }
        finally
        {
            // The finally replaces any "failed: ..." text from the catch, so StatusText reads
            // "stopped" after every exit.
            SetStatus(false, "stopped");
        }
    }

    /// <summary>Publication toward the consumers (UI, NMEA listeners).</summary>
    protected void Publish(AircraftState state)
    {
        _latest = state;
        // Handlers run synchronously on the RunAsync thread after _latest is set, so Latest
        // already returns this state inside a handler.
        Updated?.Invoke(this, state);
    }

    protected void SetStatus(bool connected, string text)
    {
        _connected = connected;
        _statusText = text;
    }

    public virtual async ValueTask DisposeAsync()
    {
        if (_cts is not null)
        {
            _cts.Cancel();
            if (_task is not null)
            {
                try { await _task.ConfigureAwait(false); } catch { }
            }
            _cts.Dispose();
            _cts = null;
            _task = null;
        }
        GC.SuppressFinalize(this);
    }
}
