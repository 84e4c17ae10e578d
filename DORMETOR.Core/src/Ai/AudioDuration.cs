using System.Buffers.Binary;
using System.Text;

namespace DORMETOR.Core.Ai;

/// <summary>
/// Reads how long a generated recording actually runs from its container.
/// </summary>
/// <remarks>
/// HOW IT IS MEASURED — the length is taken from what the container itself declares:
///   - WebM/Matroska: the segment Duration and the SimpleBlock/Block timecodes.
///   - MP4: mvhd, every mdhd and the fragment runs — and the larger.
///   - OGG/WAV: the final granule position and the data chunk.
/// A WebM block timecode is where the block starts, so a small slack is added past the last
/// one. A file that cannot be read gives null.
/// </remarks>
public static class AudioDuration
{
    /// <summary>
    /// The lowest bitrate a finished recording is assumed to have, in bits per second.
    /// </summary>
    public const double FloorBitsPerSecond = 16_000d;

    /// <summary>The longest a recording of <paramref name="bytes"/> bytes can run at the floor bitrate.</summary>
    public static double BoundSeconds(long bytes) => bytes * 8d / FloorBitsPerSecond;

    const uint Segment = 0x18538067, Info = 0x1549A966, Cluster = 0x1F43B675, BlockGroup = 0xA0,
        TimecodeScale = 0x2AD7B1, DurationId = 0x4489, Timecode = 0xE7, SimpleBlock = 0xA3, Block = 0xA1;

    static readonly HashSet<string> Mp4Containers = new(StringComparer.Ordinal)
        { "moov", "trak", "mdia", "minf", "stbl", "moof", "traf", "mvex", "edts" };

    /// <summary>
    /// The length of a recorded speech file in seconds, read from the container; null where
    /// it cannot be read.
    /// </summary>
    public static double? Measure(ReadOnlySpan<byte> b)
    {
        // A read past the buffer or an overflow in any reader is caught below and gives null.
        try
        {
            if (b.Length >= 4 && b[0] == 0x1A && b[1] == 0x45 && b[2] == 0xDF && b[3] == 0xA3)
                return WebM(b);
            if (b.Length >= 12 && b[4] == 'f' && b[5] == 't' && b[6] == 'y' && b[7] == 'p')
                return Mp4(b);
            if (b.Length >= 4 && b[0] == 'O' && b[1] == 'g' && b[2] == 'g' && b[3] == 'S')
                return Ogg(b);
            if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
                && b[8] == 'W' && b[9] == 'A' && b[10] == 'V' && b[11] == 'E')
                return Wav(b);
        }
        catch (Exception e) when (e is IndexOutOfRangeException or ArgumentOutOfRangeException or OverflowException) { }
        return null;
    }

    // EBML ID and size — a VINT whose leading zeros give its width.
    static bool ReadId(ReadOnlySpan<byte> b, ref int p, out uint id)
    {
        id = 0;
        if (p >= b.Length) return false;
        var lead = b[p];
        // The marker bits stay in the ID to match the constants above, and IDs wider than four
        // bytes are refused.
        int w = lead >= 0x80 ? 1 : lead >= 0x40 ? 2 : lead >= 0x20 ? 3 : lead >= 0x10 ? 4 : 0;
        if (w == 0 || p + w > b.Length) return false;
        for (int i = 0; i < w; i++) id = (id << 8) | b[p + i];
        p += w;
        return true;
    }

    static bool ReadSize(ReadOnlySpan<byte> b, ref int p, out long size)
    {
        size = 0;
        if (p >= b.Length) return false;
        byte lead = b[p];
        int w = 1;
        while (w <= 8 && (lead & (0x80 >> (w - 1))) == 0) w++;
        if (w > 8 || p + w > b.Length) return false;
        // The width marker bit is masked off: 0x82 is one byte of value 2.
        long v = lead & (0xFF >> w);
        // All value bits set marks an unknown size, returned as -1; a lone 0xFF is one such size.
        bool unknown = v == ((0xFF >> w));
        for (int i = 1; i < w; i++) { v = (v << 8) | b[p + i]; unknown &= b[p + i] == 0xFF; }
        p += w;
        size = unknown ? -1 : v;
        return true;
    }

    static double? WebM(ReadOnlySpan<byte> b)
    {
        long scale = 1_000_000;
        double duration = 0;
        long clusterTime = 0;
        long end = -1;
        int p = 0;
        while (p < b.Length)
        {
            if (!ReadId(b, ref p, out var id) || !ReadSize(b, ref p, out var size)) break;
            // A container is entered by reading on into its body, so an unknown size on a Segment
            // or Cluster doesn't stop the walk.
            if (id == Segment || id == Info || id == Cluster || id == BlockGroup)
            {
                // Container element: descend by not skipping its body.
                continue;
            }
            // An unknown or overlong size on any other element ends the walk, and what was
            // gathered so far still counts.
            if (size < 0 || p + size > b.Length) break;
            var body = b.Slice(p, (int)size);
            if (id == TimecodeScale) scale = (long)UInt(body);
            else if (id == DurationId)
                duration = size == 4 ? BinaryPrimitives.ReadSingleBigEndian(body)
                         : size == 8 ? BinaryPrimitives.ReadDoubleBigEndian(body)
                         : 0;
            else if (id == Timecode) clusterTime = (long)UInt(body);
            else if (id == SimpleBlock || id == Block)
            {
                int q = 0;
                if (ReadSize(body, ref q, out _) && q + 2 <= body.Length)
                {
                    // A block body opens with the track number as a size-style VINT, then a signed
                    // 16-bit timecode relative to its cluster.
                    var relative = BinaryPrimitives.ReadInt16BigEndian(body.Slice(q, 2));
                    end = Math.Max(end, clusterTime + relative);
                }
            }
            p += (int)size;
        }
        // A zero or negative scale falls back to 1 ms so neither result collapses to zero.
        if (scale <= 0) scale = 1_000_000;
        // A block's timecode is where it starts; allow 20 ms past the last one for its audio.
        const long BlockSlackNanoseconds = 20_000_000;
        // The 20 ms slack is turned into ticks by integer division. At the 1 ms default, a last
        // block at 4980 ticks gives (4980 + 20) × 1e6 / 1e9 = 5.0 s. A scale coarser than 20 ms
        // adds no slack.
        var fromBlocks = end < 0 ? 0d : (end + BlockSlackNanoseconds / scale) * scale / 1e9;
        var fromHeader = double.IsFinite(duration) && duration > 0 ? duration * scale / 1e9 : 0d;
        var secs = Math.Max(fromBlocks, fromHeader);
        return secs > 0 ? secs : null;
    }

    static ulong UInt(ReadOnlySpan<byte> d)
    {
        ulong v = 0;
        for (int i = 0; i < Math.Min(8, d.Length); i++) v = (v << 8) | d[i];
        return v;
    }

    // MP4: the larger of the header durations and what the fragment runs' samples add up to.
    static double? Mp4(ReadOnlySpan<byte> b)
    {
        double movie = 0;
        long mdhdScale = 0, mvhdScale = 0, defaultDuration = 0;
        long fragments = 0;
        Walk(b, 0, b.Length, ref movie, ref mdhdScale, ref mvhdScale, ref defaultDuration, ref fragments, 0);
        // Samples are counted in the track timescale, or in the movie's where there is none.
        var sampleScale = mdhdScale > 0 ? mdhdScale : mvhdScale;
        // Fragment ticks are divided by the timescale: 240000 at 48000 is 5 s. The track scale
        // used is the last nonzero mdhd seen.
        var perSample = sampleScale > 0 ? (double)fragments / sampleScale : 0d;
        var secs = Math.Max(movie, perSample);
        return secs > 0 ? secs : null;
    }

    // Walks the boxes, descending into container boxes up to 12 levels deep.
    static void Walk(ReadOnlySpan<byte> b, int start, int end, ref double movie,
        ref long mdhdScale, ref long mvhdScale, ref long defaultDuration, ref long fragments, int depth)
    {
        int p = start;
        // The depth cap bounds recursion on nested boxes.
        while (p + 8 <= end && depth < 12)
        {
            long size = BinaryPrimitives.ReadUInt32BigEndian(b.Slice(p, 4));
            var type = Encoding.ASCII.GetString(b.Slice(p + 4, 4));
            int head = 8;
            if (size == 1)
            {
                if (p + 16 > end) return;
                size = (long)BinaryPrimitives.ReadUInt64BigEndian(b.Slice(p + 8, 8));
                head = 16;
            }
            else if (size == 0) size = end - p;
            // A size below the header or past the range is clamped to the rest of the range, so
            // each pass moves on at least 8 bytes.
            if (size < head || p + size > end) size = end - p;
            var body = b.Slice(p + head, (int)size - head);
            if (Mp4Containers.Contains(type))
                Walk(b, p + head, p + (int)size, ref movie, ref mdhdScale, ref mvhdScale, ref defaultDuration, ref fragments, depth + 1);
            else if ((type == "mvhd" || type == "mdhd") && body.Length >= 20)
            {
                // Version 1 boxes carry 64-bit times, which puts the timescale at 20 and the
                // duration at 24 past the version/flags word. Version 0 puts them at 12 and 16.
                bool v1 = body[0] == 1;
                long scale = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(v1 ? 20 : 12, 4));
                long dur = (long)(v1 ? BinaryPrimitives.ReadUInt64BigEndian(body.Slice(24, 8))
                    : BinaryPrimitives.ReadUInt32BigEndian(body.Slice(16, 4)));
                if (type == "mvhd")
                {
                    mvhdScale = scale;
                    // All-ones marks a duration the muxer did not know while writing.
                    if (scale > 0 && dur > 0 && dur < uint.MaxValue)
                        movie = Math.Max(movie, (double)dur / scale);
                }
                else if (scale > 0)
                {
                    // A zero-scale mdhd leaves the earlier track scale in place, and later tracks
                    // overwrite it.
                    mdhdScale = scale;
                    if (dur > 0 && dur < uint.MaxValue)
                        movie = Math.Max(movie, (double)dur / scale);
                }
            }
            else if (type == "tfhd" || type == "trex")
            {
                // default_sample_duration — only effective when the run sets no per-sample
                // durations of its own; otherwise the sample list is what the file plays.
                if (body.Length >= 8)
                {
                    if (type == "trex")
                    {
                        if (body.Length >= 16) defaultDuration = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(12, 4));
                    }
                    else
                    {
                        // For tfhd, after track_ID, base_data_offset (0x01) and
                        // sample_description_index (0x02) are skipped to reach
                        // default_sample_duration (0x08).
                        int flags = body[1] << 16 | body[2] << 8 | body[3];
                        int q = 8;
                        if ((flags & 0x01) != 0) q += 8;
                        if ((flags & 0x02) != 0) q += 4;
                        if ((flags & 0x08) != 0 && q + 4 <= body.Length)
                            defaultDuration = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(q, 4));
                    }
                }
            }
            else if (type == "trun" && body.Length >= 8)
            {
                // data_offset 0x001, first_sample_flags 0x004, sample_duration 0x100,
                // sample_size 0x200, sample_flags 0x400, sample_composition_time_offset 0x800.
                int flags = body[1] << 16 | body[2] << 8 | body[3];
                uint count = BinaryPrimitives.ReadUInt32BigEndian(body.Slice(4, 4));
                int q = 8;
                if ((flags & 0x01) != 0) q += 4;
                if ((flags & 0x04) != 0) q += 4;
                // Without per-sample durations, a run adds count × the default last set by tfhd or
                // trex in file order: 50 samples at 960 add 48000 ticks.
                if ((flags & 0x100) == 0) fragments += defaultDuration * count;
                else
                {
                    int step = 4 + ((flags & 0x200) != 0 ? 4 : 0) + ((flags & 0x400) != 0 ? 4 : 0)
                        + ((flags & 0x800) != 0 ? 4 : 0);
                    // The loop also stops at the body's end where count claims more samples than
                    // fit.
                    for (long k = 0; k < count && q + 4 <= body.Length; k++, q += step)
                        fragments += BinaryPrimitives.ReadUInt32BigEndian(body.Slice(q, 4));
                }
            }
            p += (int)size;
        }
    }

    static double? Ogg(ReadOnlySpan<byte> b)
    {
        // The last page’s granule position is the count of samples through the stream.
        long granule = -1;
        // The scan runs back from the last offset a 27-byte page header fits at. Pages whose
        // granule is 0 or negative are passed over for an earlier one.
        for (int i = b.Length - 27; i >= 0; i--)
            if (b[i] == 'O' && b[i + 1] == 'g' && b[i + 2] == 'g' && b[i + 3] == 'S')
            {
                granule = BinaryPrimitives.ReadInt64LittleEndian(b.Slice(i + 6, 8));
                if (granule > 0) break;
            }
        // The granule is divided by a fixed 48,000 per second, so 240000 reads as 5 s.
        return granule <= 0 ? null : granule / 48_000d;
    }

    static double? Wav(ReadOnlySpan<byte> b)
    {
        long rate = 0, data = 0;
        int p = 12;
        while (p + 8 <= b.Length)
        {
            var id = Encoding.ASCII.GetString(b.Slice(p, 4));
            uint n = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(p + 4, 4));
            // This reads the fmt chunk's byte-rate field, in bytes per second, so data bytes over
            // it give seconds: 240000 bytes at 48000 B/s is 5 s.
            if (id == "fmt " && p + 20 <= b.Length) rate = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(p + 16, 4));
            // The data length is clamped to the bytes present, so a truncated file measures what
            // it holds.
            if (id == "data") { data = Math.Min(n, (uint)(b.Length - p - 8)); break; }
            // Odd chunk sizes carry a pad byte, and the step is clamped so the offset can't pass
            // int.MaxValue.
            p += 8 + (int)Math.Min(n + (n & 1), int.MaxValue - p - 8);
        }
        return rate <= 0 || data <= 0 ? null : (double)data / rate;
    }
}
