using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Takes the writing of <see cref="AiLog"/> lines off the caller's thread.
/// </summary>
/// <remarks>
/// Each file is opened once, not once per line, and shared by every log that
/// writes to it. One background thread writes all of them, so a caller never
/// waits for the disk.
/// <para>
/// A line is dropped only when its file already has <see cref="MaxPerFile"/>
/// lines waiting, and then the oldest of them. A file that cannot be written
/// is retried after <see cref="RetryAfter"/>, and its lines are dropped. Every
/// loss is counted, per log and in total, and shown in <see cref="Status"/>;
/// a file starting to fail, and working again, is said in the service's log.
/// </para>
/// </remarks>
internal sealed class AiLogWriter
{
    /// <summary>Lines waiting for one file, past which the oldest is
    /// dropped.</summary>
    public const int MaxPerFile = 20_000;

    /// <summary>What goes to a file at once, over and again until its queue is
    /// empty: bounded so that one file does not take the whole pass.</summary>
    public const int SlicePerFile = 500;

    /// <summary>How long a file is left before writing is tried again, after a
    /// failure. Not a spin.</summary>
    public static readonly TimeSpan RetryAfter = TimeSpan.FromSeconds(5);

    static readonly TimeSpan IdleForget = TimeSpan.FromMinutes(1);

    long _written;
    long _dropped;
    long _failures;
    long _passTicks;

    /// <summary>One queue per file, forgotten once it has been idle for a
    /// while.</summary>
    readonly ConcurrentDictionary<string, FileQueue> _files = new(StringComparer.OrdinalIgnoreCase);
    readonly SemaphoreSlim _wake = new(0);

    AiLogWriter()
    {
        new Thread(Run) { IsBackground = true, Name = "ai-log-writer" }.Start();
        // At exit, this waits up to two seconds for queued lines to reach their files.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Drain(TimeSpan.FromSeconds(2));
    }

    public (long Written, long Dropped, long Failures) Stats =>
        (Interlocked.Read(ref _written), Interlocked.Read(ref _dropped), Interlocked.Read(ref _failures));

    public string Status()
    {
        var pass = new DateTime(Interlocked.Read(ref _passTicks), DateTimeKind.Utc);
        var waiting = _files.Values.Where(q => Volatile.Read(ref q.Count) > 0)
            .Select(q => $"{Path.GetFileName(q.Path)}:{Volatile.Read(ref q.Count)}{(q.Failing ? "!" : "")}").Take(10);
        var (w, d, f) = Stats;
        return $"written {w}, dropped {d}, failures {f}, waiting [{string.Join(", ", waiting)}], last round {(DateTime.UtcNow - pass).TotalMilliseconds:0} ms ago";
    }

    public void Enqueue(string path, string line, Sink sink)
    {
        Interlocked.Increment(ref sink.Enqueued);
        (string Line, Sink) oldest = default;
        var dropped = false;
        lock (_files)
        {
            // The lock keeps the writer thread from removing an idle queue between this lookup and
            // the enqueue. Without it, the line could land in a forgotten queue.
            var q = _files.GetOrAdd(path, p => new FileQueue(p));
            q.Lines.Enqueue((line, sink));
            q.LastUsedUtc = DateTime.UtcNow;
            // The count is raised before the check, so one line past MaxPerFile pushes out the
            // oldest. The log that queued the oldest line is charged for it, whichever log is
            // writing now.
            if (Interlocked.Increment(ref q.Count) > MaxPerFile && q.Lines.TryDequeue(out oldest))
            {
                Interlocked.Decrement(ref q.Count);
                dropped = true;
            }
        }
        if (dropped) Drop(oldest.Item2, 1);
        // The writer is woken only when it is not already signalled. A race may release twice,
        // which costs one extra pass.
        if (_wake.CurrentCount == 0)
            try { _wake.Release(); } catch (SemaphoreFullException) { }
    }

    /// <summary>Waits for what one log handed over before now to be written or
    /// dropped: for the tests, which look at the bytes, and for shutdown.
    /// Returns false when the timeout passes first.</summary>
    public static bool Flush(Sink sink, TimeSpan timeout)
    {
        // Only lines handed over before this call are waited for. Done counts written and dropped
        // lines alike.
        var goal = Interlocked.Read(ref sink.Enqueued);
        var sw = Stopwatch.StartNew();
        while (Interlocked.Read(ref sink.Done) < goal)
        {
            if (sw.Elapsed > timeout) return false;
            Thread.Sleep(2);
        }
        return true;
    }

    void Drain(TimeSpan max)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            // Files that are failing are not waited for: their lines cannot
            // get there anyway.
            while (sw.Elapsed < max
                && _files.Values.Any(q => Volatile.Read(ref q.Count) > 0 && !q.Failing))
                Thread.Sleep(10);
        }
        catch { }
    }

    void Drop(Sink sink, int n)
    {
        Interlocked.Add(ref sink.Dropped, n);
        Interlocked.Add(ref _dropped, n);
        // A line that will not be written is still done with, or `Flush`
        // would wait for it as if the writer were lagging.
        Interlocked.Add(ref sink.Done, n);
    }

    void Run()
    {
        var slice = new List<(string Line, Sink Sink)>(SlicePerFile);
        while (true)
        {
            try
            {
                Interlocked.Exchange(ref _passTicks, DateTime.UtcNow.Ticks);
                var again = false;
                foreach (var q in _files.Values)
                {
                    var now = DateTime.UtcNow;
                    if (Volatile.Read(ref q.Count) == 0)
                    {
                        // An empty queue's file is closed at once, so no handle is held between
                        // bursts.
                        Close(q);
                        if (now - q.LastUsedUtc > IdleForget)
                            lock (_files)
                                if (Volatile.Read(ref q.Count) == 0)
                                    _files.TryRemove(new KeyValuePair<string, FileQueue>(q.Path, q));
                        continue;
                    }
                    // Lines for a failing file keep queueing, up to MaxPerFile, until its retry
                    // time comes.
                    if (q.Failing && now < q.RetryUtc) continue;

                    slice.Clear();
                    while (slice.Count < SlicePerFile && q.Lines.TryDequeue(out var l)) slice.Add(l);
                    // Count is lowered only after the lines are taken, so it may briefly read
                    // higher than the queue's real length.
                    Interlocked.Add(ref q.Count, -slice.Count);

                    Write(q, slice, now);
                    // Another pass straight away while this file still has
                    // lines, rather than waiting for the wake.
                    if (Volatile.Read(ref q.Count) > 0) again |= !q.Failing;
                    else Close(q);
                }
                // The 200 ms cap lets retry times come due even when nothing wakes the thread.
                if (!again) _wake.Wait(TimeSpan.FromMilliseconds(200));
            }
            catch
            {
                // The one thing this thread must not do is die and silently
                // stop recording for the rest of the uptime. None of its own
                // locks are held here.
                Thread.Sleep(100);
            }
        }
    }

    void Write(FileQueue q, List<(string Line, Sink Sink)> slice, DateTime now)
    {
        if (slice.Count == 0) return;
        try
        {
            if (q.Writer is null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(q.Path));
                // The file is opened for append and shared with delete, so Sweep can remove it
                // while it is open. No BOM and "\n" keep each line a single JSON value.
                q.Writer = new StreamWriter(
                    new FileStream(q.Path, FileMode.Append, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete),
                    new UTF8Encoding(false)) { NewLine = "\n" };
            }
            foreach (var (line, _) in slice) q.Writer.WriteLine(line);
            // Lines are flushed before they count as done, so Flush returning true means the bytes
            // are in the file.
            q.Writer.Flush();
            Interlocked.Add(ref _written, slice.Count);
            if (q.Failing)
            {
                q.Failing = false;
                // The recovery is reported through the logger of the slice's first line.
                slice[0].Sink.Logger?.LogInformation("AI log {Path} written again", q.Path);
            }
            foreach (var g in slice.GroupBy(s => s.Sink))
                Interlocked.Add(ref g.Key.Done, g.Count());
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref _failures);
            Close(q);
            // Said once when the file starts failing, not on every retry.
            if (!q.Failing)
                slice[0].Sink.Logger?.LogWarning("AI log {Path} not written ({Error}): {Count} line(s) dropped, retried every {Retry:0} s",
                    q.Path, ex.Message, slice.Count, RetryAfter.TotalSeconds);
            q.Failing = true;
            q.RetryUtc = now + RetryAfter;
            // The whole slice counts as dropped, and each log is charged for its own lines.
            foreach (var g in slice.GroupBy(s => s.Sink)) Drop(g.Key, g.Count());
        }
    }

    static void Close(FileQueue q)
    {
        if (q.Writer is null) return;
        // Errors on close are ignored; the next write opens the file again.
        try { q.Writer.Dispose(); } catch { }
        q.Writer = null;
    }

    /// <summary>Everything that writes an AI log goes through this one
    /// thread, whatever folder it writes to.</summary>
    public static readonly AiLogWriter Shared = new();

    /// <summary>What one log amounts to: who to tell about its file, and how
    /// many lines have been accepted and so are what <see cref="Flush"/> is
    /// waiting for.</summary>
    internal sealed class Sink
    {
        public long Enqueued;
        public long Done;
        public long Dropped;
        public readonly ILogger Logger;

        public Sink(ILogger logger) => Logger = logger;
    }

    sealed class FileQueue
    {
        public readonly string Path;
        public readonly ConcurrentQueue<(string Line, Sink Sink)> Lines = new();
        public int Count;
        public StreamWriter Writer;
        public DateTime RetryUtc;
        public DateTime LastUsedUtc;
        public bool Failing;

        public FileQueue(string path) => Path = path;
    }
}
