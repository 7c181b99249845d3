/*
 * Keeps thread-safe per-section-type counters of how often a type appeared, its total and largest
 * payload bytes, and how many failures were reported for it. Record and RecordFailure update the
 * counters with Interlocked operations, and CaptureTop reads them into rows sorted by total bytes.
 * Counters are read one at a time, so a row can combine values from Record calls that are still
 * running.
 */
using System.Threading;

namespace BrileTec.Shared.Networking;

public sealed class SnapshotSectionTelemetry
{
    /// <summary>
    /// One slot for every possible byte value of a section type, so any type that is cast to byte
    /// indexes within range.
    /// </summary>
    private const int BucketCount = 256;

    public void RecordFailure(SnapshotSectionType sectionType)
    {
        Interlocked.Increment(ref _failures[(byte)sectionType]);
    }

    public void Record(SnapshotFrameV2 frame)
    {
        ArgumentNullException.ThrowIfNull(frame);

        var sections = frame.Sections;
        for (var index = 0; index < sections.Count; index++)
        {
            var sectionType = (int)(byte)sections[index].SectionType;
            Interlocked.Increment(ref _frames[sectionType]);
            long payloadLength = sections[index].PayloadLength;
            Interlocked.Add(ref _bytes[sectionType], payloadLength);

            // Compare-and-swap loop that raises the maximum only when this payload is larger,
            // retrying with the value another thread stored. If another thread has already stored
            // a larger maximum, the loop exits without writing.
            var previousMax = Interlocked.Read(ref _maxBytes[sectionType]);
            while (payloadLength > previousMax)
            {
                var witness = Interlocked.CompareExchange(ref _maxBytes[sectionType], payloadLength, previousMax);
                if (witness == previousMax)
                {
                    break;
                }

                previousMax = witness;
            }
        }
    }

    public IReadOnlyList<SnapshotSectionTelemetryRow> CaptureTop(int maxRows = 16)
    {
        // Out-of-range requests are clamped, so 0 returns at most 1 row and 1000 returns at most
        // 256.
        maxRows = Math.Clamp(maxRows, 1, BucketCount);
        var rows = new List<SnapshotSectionTelemetryRow>();
        for (var index = 0; index < BucketCount; index++)
        {
            var frames = Interlocked.Read(ref _frames[index]);
            var failures = Interlocked.Read(ref _failures[index]);
            // Types that were never seen are omitted; a type that has only failures still gets a
            // row.
            if (frames <= 0 && failures <= 0)
            {
                continue;
            }

            var bytes = Interlocked.Read(ref _bytes[index]);
            var maxBytes = Interlocked.Read(ref _maxBytes[index]);
            var sectionType = (SnapshotSectionType)(byte)index;
            // Byte values with no named enum member are reported as Unknown followed by the index.
            var name = Enum.IsDefined(sectionType)
                ? sectionType.ToString()
                : $"Unknown{index}";
            rows.Add(new SnapshotSectionTelemetryRow(name, index, frames, bytes, maxBytes, failures));
        }

        // Sorted by total bytes descending, with the frame count descending as the tie-break.
        rows.Sort(static (left, right) =>
        {
            var byteOrder = right.Bytes.CompareTo(left.Bytes);
            return byteOrder != 0 ? byteOrder : right.Frames.CompareTo(left.Frames);
        });

        return rows.Count <= maxRows ? rows : rows.GetRange(0, maxRows);
    }

    /// <summary>
    /// Parallel arrays indexed by the section type's byte value, holding section count, total
    /// payload bytes, largest payload and failure count.
    /// </summary>
    private readonly long[] _frames = new long[BucketCount];
    private readonly long[] _bytes = new long[BucketCount];
    private readonly long[] _maxBytes = new long[BucketCount];
    private readonly long[] _failures = new long[BucketCount];
}
