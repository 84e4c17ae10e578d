using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using DORMETOR.Core.Model;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Core.Sources;

/// <summary>
/// Reads Condor's NMEA output, either from a COM port or from a TCP connection that a
/// COM-to-TCP bridge opens towards this PC (this source listens and accepts it).
///
/// The sentences are split into lines, fed to <see cref="CondorNmea"/>, and every
/// complete aircraft state is published. The ground elevation under the glider, which
/// the sentences cannot hold, is supplied as a callback (terrain ft at lat/lon) for AGL.
/// </summary>
public sealed class CondorNmeaSource : AircraftSourceBase
{
    private readonly CondorLink _link;
    private readonly int _baud;
    private readonly Func<double, double, double?>? _groundFt;
    private readonly Func<CancellationToken, Task<Stream>> _open;
    private readonly ILogger _log;

    /// <summary>The last failure already logged, so retries of a still-broken port are not logged each time.</summary>
    private string? _lastFailure;

    /// <summary>No data for this long, with the source open: Condor's NMEA output is off, or nothing is flying.</summary>
    public TimeSpan QuietAfter { get; init; } = TimeSpan.FromSeconds(4);
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(3);

    /// <param name="groundFt">(lat, lon) → terrain ft, for the glider's AGL; null when no terrain grid is configured.</param>
    /// <param name="open">Test seam: yields a Stream instead of a serial port / listener.</param>
    public CondorNmeaSource(string? port = null, int baud = 4800, Func<double, double, double?>? groundFt = null,
        ILogger? log = null, Func<CancellationToken, Task<Stream>>? open = null)
    {
        _link = CondorLink.Parse(port);
        // A baud rate of zero or less falls back to 4800.
        _baud = baud > 0 ? baud : 4800;
        _groundFt = groundFt;
        _log = log ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        _open = open ?? (_link.IsCom ? OpenComAsync : AcceptTcpAsync);
    }

    public CondorLink Link => _link;
    public override string Id => "condor";
    public override string DisplayName => "Condor (NMEA, " + _link.Describe() + ")";

    /// <summary>The PC's COM ports — offered in the UI for Condor's NMEA output.</summary>
    public static IReadOnlyList<string> ComPorts()
    {
        try
        {
            return SerialPort.GetPortNames()
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(p => int.TryParse(p.AsSpan(3), out var n) ? n : 999)
                .ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>The configured COM port, as its own Stream; an open failure leaves none.</summary>
    private Task<Stream> OpenComAsync(CancellationToken ct)
    {
        var port = new SerialPort(_link.Com, _baud, Parity.None, 8, StopBits.One) { DtrEnable = true, RtsEnable = true, ReadTimeout = -1 };
        // Disposes the port on an open failure so it is not held until the next retry.
        try { port.Open(); }
        catch { port.Dispose(); throw; }
        // The stream owns the port: disposing the stream releases both.
        return Task.FromResult<Stream>(new OwningStream(port.BaseStream, port));
    }

    /// <summary>The bridge connects to this PC; this source listens and accepts once.</summary>
    private async Task<Stream> AcceptTcpAsync(CancellationToken ct)
    {
        var listener = new TcpListener(_link.Address, _link.Port);
        // Backlog of one. The listener is stopped after the first accept, so later connections are
        // refused until the next retry listens again.
        listener.Start(1);
        try
        {
            var client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            client.NoDelay = true;
            return new OwningStream(client.GetStream(), client);
        }
        finally { listener.Stop(); }
    }

    private string WaitingText() => _link.IsCom
        ? "opening " + _link.Com
        : "waiting for the COM-to-TCP bridge on " + _link.Describe() + " (HW VSP3: create the virtual COM port towards this PC, then start Condor)";

    protected override async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Stream? stream = null;
            Task<int>? read = null;     // a read may still be pending when we give up on a quiet link
            try
            {
                // After a failure, the failure text stays in the status through the retries
                // instead of being replaced by the waiting text.
                if (_lastFailure is null) SetStatus(false, WaitingText());
                stream = await _open(ct).ConfigureAwait(false);
                // Cleared on a successful open, so the next failure is logged again even if it
                // matches the last one.
                _lastFailure = null;
                _log.LogInformation("Condor: {Link} open", _link.Describe());
                string openText = _link.Describe() + " open, no NMEA data yet: in Condor enable Setup → Options → NMEA output"
                    + (_link.IsCom ? " on the port that leads here" : " on the virtual COM port") + " and start a flight";
                SetStatus(false, openText);

                var parser = new CondorNmea();
                var buf = new byte[4096];
                var line = new StringBuilder(128);
                var lastData = DateTime.UtcNow;
                bool announced = false;
                while (!ct.IsCancellationRequested)
                {
                    // The read ignores ct and stays pending across quiet periods; it is only
                    // replaced once it completes. Disposing the stream in the finally block is
                    // what ends it.
                    if (read is null) read = stream.ReadAsync(buf, 0, buf.Length, CancellationToken.None);
                    // Wakes at least once a second to check for quiet. On cancellation the delay
                    // ends and the next line throws.
                    var done = await Task.WhenAny(read, Task.Delay(TimeSpan.FromSeconds(1), ct)).ConfigureAwait(false);
                    ct.ThrowIfCancellationRequested();
                    if (!ReferenceEquals(done, read))
                    {
                        var quiet = DateTime.UtcNow - lastData;
                        // The status changes only after QuietAfter. Before any accepted sentence,
                        // it keeps the setup hint.
                        if (quiet > QuietAfter)
                            SetStatus(false, parser.Accepted == 0
                                ? openText
                                : $"no data from Condor for {quiet.TotalSeconds:F0} s ({_link.Describe()}): flight paused or ended?");
                        continue;
                    }
                    // Awaiting the completed read rethrows its error into the catch below, which
                    // leads to a retry.
                    int read1 = await read.ConfigureAwait(false);
                    read = null;
                    // Zero bytes means the other side closed the link. The loop breaks, waits
                    // RetryDelay and reopens.
                    if (read1 <= 0) { _log.LogInformation("Condor: {Link} closed by the other side", _link.Describe()); break; }
                    lastData = DateTime.UtcNow;
                    // lines may arrive fragmented or several at once
                    for (int i = 0; i < read1; i++)
                    {
                        // Each byte becomes one char, so only single-byte text survives intact.
                        char c = (char)buf[i];
                        // A CR LF pair yields one line, because the empty second line is skipped.
                        if (c == '\n' || c == '\r') { if (line.Length > 0) { Take(parser, line.ToString(), ref announced); line.Clear(); } }
                        else if (c == '$') { line.Clear(); line.Append(c); }       // resync at the start mark
                        else if (line.Length < 200) line.Append(c);
                    }
                    // If more than five lines are rejected before any is accepted (say 4 bad
                    // checksums plus 2 unknown), the link is reported as carrying foreign data.
                    if (parser.Accepted == 0 && parser.BadChecksum + parser.Unknown > 5)
                        SetStatus(false, $"{_link.Describe()} delivers data that is not Condor's NMEA ("
                            + $"{parser.BadChecksum} bad checksums, {parser.Unknown} other lines): wrong port, or the bridge alters the bytes (HW VSP3: switch NVT off)");
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                string why = _link.IsCom
                    ? _link.Com + " cannot be opened: " + Short(ex.Message) + " (ports on this PC: " + (ComPorts() is { Count: > 0 } ps ? string.Join(", ", ps) : "none") + ")"
                    : _link.Describe() + ": " + Short(ex.Message);
                SetStatus(false, why);
                // Logs only when the failure text changes.
                if (why != _lastFailure) { _lastFailure = why; _log.LogInformation("Condor: {Why} (retrying, logged once)", why); }
            }
            finally
            {
                try { stream?.Dispose(); } catch { }
                // Observes the fault of a read left pending when the stream was disposed, so it is
                // not an unobserved task exception.
                read?.ContinueWith(static t => t.Exception, TaskScheduler.Default);   // an abandoned read must not trip the pool
            }
            // Follows both a failure and a closed link. Cancellation here ends RunAsync.
            await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Publishes the aircraft state once an RMC or GGA sentence completes one.</summary>
    private void Take(CondorNmea parser, string text, ref bool announced)
    {
        var r = parser.Feed(text);
        // Only RMC and GGA can complete a state; other sentences only update the parser.
        if (r != CondorNmea.Sentence.Rmc && r != CondorNmea.Sentence.Gga) return;
        var s = parser.ToState(_groundFt);
        if (s is null) return;        // no complete state yet
        // Sets the connected status only on the transition, not on every sentence.
        if (!IsConnected) SetStatus(true, "receiving from Condor on " + _link.Describe());
        if (!announced)
        {
            announced = true;
            _log.LogInformation("Condor: NMEA arriving on {Link}, position {Lat:F4} {Lon:F4}", _link.Describe(), s.Latitude, s.Longitude);
        }
        Publish(s);
    }

    private static string Short(string s) => s.Length <= 90 ? s : s[..90] + "…";

    /// <summary>A stream that disposes an owning object (serial port, TCP client) with itself.</summary>
    private sealed class OwningStream : Stream
    {
        private Stream inner;
        private IDisposable owner;
        public OwningStream(Stream inner, IDisposable owner) { this.inner = inner; this.owner = owner; }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
            => inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
            => inner.ReadAsync(buffer, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            // Separate try blocks let the owner be disposed even if disposing the inner stream
            // throws.
            if (disposing) { try { inner.Dispose(); } catch { } try { owner.Dispose(); } catch { } }
            base.Dispose(disposing);
        }
    }
}
