/*
 * Turns the fixed-size A_FILE.HDT offset table into a list of sector-aligned partitions of the
 * A_FILE data archive, each tied to the overlay binary mapped to its index if there is one. Parse
 * and LoadFromFiles both go through TryParse, which in Auto mode tries little-endian and then
 * big-endian decoding through TryParseCore. TryParseCore reads the raw 32-bit offsets and decides
 * whether they count bytes or 2048-byte sectors. It checks that the final offset gives the
 * expected archive size and builds one entry per adjacent offset pair. The resulting table does
 * not change after construction and offers index lookups and bounds checks for reads inside a
 * partition.
 */
using System.Buffers.Binary;
using HMBackToNatureRecomp.Module.Contracts;

namespace HMBackToNatureRecomp.Module.Partitions;

/// <summary>
/// One partition as resolved by TryParseCore: StartSector and SectorCount are ByteOffset and
/// ByteLength divided by SectorSizeBytes, and OverlaySpec is null when no binary maps to Index.
/// </summary>
public sealed record AFilePartitionEntry(
    int Index,
    uint StartSector,
    uint SectorCount,
    long ByteOffset,
    long ByteLength,
    Slus01115BinarySpec? OverlaySpec)
{
    /// <summary>
    /// A partition whose start and end offsets are equal has zero length; the parser allows this as
    /// long as offsets never decrease.
    /// </summary>
    public bool IsEmpty => ByteLength == 0;
}

public sealed class AFilePartitionTable
{
    public const int SectorSizeBytes = 2048;

    private const int HeaderSizeBytes = Slus01115ModuleConstants.AFileHeaderSizeBytes;
    private const int RawOffsetCount = Slus01115ModuleConstants.AFileOffsetCount;
    private const long DefaultTotalDataBytes = Slus01115ModuleConstants.AFileTotalSizeBytes;

    /// <summary>
    /// Filled once by TryParseCore and not modified afterwards; Partitions exposes this same array
    /// as a read-only list.
    /// </summary>
    private readonly AFilePartitionEntry[] _entries;

    private AFilePartitionTable(
        AFilePartitionEntry[] entries,
        long totalByteLength,
        AFileEndianness detectedEndianness,
        AFileOffsetUnit detectedUnit)
    {
        _entries = entries;
        TotalByteLength = totalByteLength;
        // The total was already checked to be positive and a multiple of SectorSizeBytes, so this
        // division is exact; checked throws only if the sector count exceeds uint range.
        TotalSectorCount = checked((uint)(totalByteLength / SectorSizeBytes));
        DetectedEndianness = detectedEndianness;
        DetectedUnit = detectedUnit;
    }

    public IReadOnlyList<AFilePartitionEntry> Partitions => _entries;

    public int PartitionCount => _entries.Length;

    public long TotalByteLength { get; }

    public uint TotalSectorCount { get; }

    public AFileEndianness DetectedEndianness { get; }

    public AFileOffsetUnit DetectedUnit { get; }

    /// <summary>
    /// Parses SLUS-01115 A_FILE.HDT (33 offsets: 32 partitions + EOF sentinel) from an in-memory buffer.
    /// </summary>
    public static AFilePartitionTable Parse(
        ReadOnlySpan<byte> hdtBytes,
        long expectedTotalDataBytes = DefaultTotalDataBytes,
        AFileEndianness endianness = AFileEndianness.Auto,
        AFileOffsetUnit unit = AFileOffsetUnit.Auto)
    {
        // Turns a TryParse failure into an exception that carries its error text.
        if (!TryParse(hdtBytes, out var table, out var error, expectedTotalDataBytes, endianness, unit) || table is null)
        {
            throw new InvalidDataException(error);
        }

        return table;
    }

    public static bool TryParse(
        ReadOnlySpan<byte> hdtBytes,
        out AFilePartitionTable? table,
        out string error,
        long expectedTotalDataBytes = DefaultTotalDataBytes,
        AFileEndianness endianness = AFileEndianness.Auto,
        AFileOffsetUnit unit = AFileOffsetUnit.Auto)
    {
        table = null;
        // TryParseCore slices RawOffsetCount 4-byte values out of this span, so the length must
        // match the header size exactly.
        if (hdtBytes.Length != HeaderSizeBytes)
        {
            error = $"Expected {HeaderSizeBytes}-byte A_FILE.HDT header, got {hdtBytes.Length} bytes.";
            return false;
        }

        // Zero or a negative value turns the size expectation off; a positive value must be
        // sector-aligned so that a sector-count match can be exact.
        if (expectedTotalDataBytes > 0 && expectedTotalDataBytes % SectorSizeBytes != 0)
        {
            error = $"Expected A_FILE data size ({expectedTotalDataBytes}) must be {SectorSizeBytes}-byte sector-aligned.";
            return false;
        }

        // An explicit byte order gets a single attempt and reports only its own error.
        if (endianness == AFileEndianness.LittleEndian)
        {
            return TryParseCore(hdtBytes, AFileEndianness.LittleEndian, unit, expectedTotalDataBytes, out table, out error);
        }

        if (endianness == AFileEndianness.BigEndian)
        {
            return TryParseCore(hdtBytes, AFileEndianness.BigEndian, unit, expectedTotalDataBytes, out table, out error);
        }

        // Auto tries little-endian first, so a header that is valid in both byte orders resolves
        // as little-endian; the little-endian error stays in error for the combined message below.
        if (TryParseCore(hdtBytes, AFileEndianness.LittleEndian, unit, expectedTotalDataBytes, out table, out error))
        {
            return true;
        }

        if (TryParseCore(hdtBytes, AFileEndianness.BigEndian, unit, expectedTotalDataBytes, out table, out var beError))
        {
            return true;
        }

        error = $"A_FILE.HDT failed validation in both little-endian ({error}) and big-endian ({beError}).";
        return false;
    }

    /// <summary>
    /// Loads and validates table metadata from on-disk A_FILE.HDT and optionally A_FILE data.
    /// </summary>
    public static AFilePartitionTable LoadFromFiles(
        string hdtPath,
        string? dataFilePath = null,
        long expectedTotalDataBytes = DefaultTotalDataBytes,
        AFileEndianness endianness = AFileEndianness.Auto,
        AFileOffsetUnit unit = AFileOffsetUnit.Auto)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(hdtPath);

        var hdtInfo = new FileInfo(hdtPath);
        if (!hdtInfo.Exists)
        {
            throw new FileNotFoundException($"Missing A_FILE.HDT table at '{hdtPath}'.", hdtPath);
        }

        // Checking the size before reading means the stack buffer below is filled exactly, and
        // ReadExactly throws if the file turns out shorter when read.
        if (hdtInfo.Length != HeaderSizeBytes)
        {
            throw new InvalidDataException($"A_FILE.HDT at '{hdtPath}' must be {HeaderSizeBytes} bytes, found {hdtInfo.Length}.");
        }

        Span<byte> headerBytes = stackalloc byte[HeaderSizeBytes];
        using (var stream = new FileStream(hdtPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            stream.ReadExactly(headerBytes);
        }

        var table = Parse(headerBytes, expectedTotalDataBytes, endianness, unit);

        // The data archive is optional; when it is given, only its length is compared with the
        // total derived from the header, and its contents are not read.
        if (!string.IsNullOrWhiteSpace(dataFilePath))
        {
            var dataInfo = new FileInfo(dataFilePath);
            if (!dataInfo.Exists)
            {
                throw new FileNotFoundException($"Missing A_FILE data archive at '{dataFilePath}'.", dataFilePath);
            }

            if (dataInfo.Length != table.TotalByteLength)
            {
                throw new InvalidDataException(
                    $"A_FILE data size mismatch: expected {table.TotalByteLength} bytes from HDT, found {dataInfo.Length} bytes.");
            }
        }

        return table;
    }

    public AFilePartitionEntry GetPartition(int partitionIndex)
    {
        // Casting to uint makes negative indices wrap to large values, so one comparison rejects
        // both negative and too-large indices.
        if ((uint)partitionIndex >= (uint)_entries.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(partitionIndex), partitionIndex, $"Partition index must be in [0..{_entries.Length - 1}].");
        }

        return _entries[partitionIndex];
    }

    public bool TryGetPartition(int partitionIndex, out AFilePartitionEntry entry)
    {
        if ((uint)partitionIndex >= (uint)_entries.Length)
        {
            entry = null!;
            return false;
        }

        entry = _entries[partitionIndex];
        return true;
    }

    /// <summary>
    /// Maps an executable id to its partition through the module's binary list; returns false when
    /// the id is unknown, when the binary has a negative PartitionIndex, or when that index is
    /// outside the table.
    /// </summary>
    public bool TryGetPartitionForOverlay(int exeId, out AFilePartitionEntry entry)
    {
        entry = null!;
        var overlay = Slus01115ModuleConstants.TryGetBinaryByExeId(exeId);
        if (overlay is null || overlay.PartitionIndex < 0)
        {
            return false;
        }

        return TryGetPartition(overlay.PartitionIndex, out entry);
    }

    public bool ValidatePartitionRange(int partitionIndex, long relativeByteOffset, long byteLength, out string error)
    {
        if (!TryGetPartition(partitionIndex, out var entry))
        {
            error = $"Partition index {partitionIndex} is out of bounds [0..{_entries.Length - 1}].";
            return false;
        }

        if (relativeByteOffset < 0 || byteLength < 0)
        {
            error = $"Partition {partitionIndex} slice offset ({relativeByteOffset}) and length ({byteLength}) must be non-negative.";
            return false;
        }

        // Written as a subtraction so that offset plus length cannot overflow. Example: for a
        // 4096-byte partition, offset 4000 with length 200 fails because 200 > 96, while offset
        // 4096 with length 0 passes as an empty read at the end.
        if (relativeByteOffset > entry.ByteLength || byteLength > entry.ByteLength - relativeByteOffset)
        {
            error = $"Partition {partitionIndex} read [{relativeByteOffset}..{relativeByteOffset + byteLength}) exceeds size {entry.ByteLength}.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private static bool TryParseCore(
        ReadOnlySpan<byte> hdtBytes,
        AFileEndianness endianness,
        AFileOffsetUnit requestedUnit,
        long expectedTotalDataBytes,
        out AFilePartitionTable? table,
        out string error)
    {
        table = null;

        // Offset i sits at byte i*4 of the header; the last one is the end-of-archive sentinel,
        // not the start of a partition.
        Span<uint> rawOffsets = stackalloc uint[RawOffsetCount];
        var isBig = endianness == AFileEndianness.BigEndian;
        for (var i = 0; i < rawOffsets.Length; i++)
        {
            var slice = hdtBytes.Slice(i * sizeof(uint), sizeof(uint));
            rawOffsets[i] = isBig
                ? BinaryPrimitives.ReadUInt32BigEndian(slice)
                : BinaryPrimitives.ReadUInt32LittleEndian(slice);
        }

        // Partitions must begin at the start of the archive; this check and the size checks below
        // are what let the Auto path reject a wrong byte order.
        if (rawOffsets[0] != 0)
        {
            error = $"First A_FILE.HDT offset must be 0, found 0x{rawOffsets[0]:X8}.";
            return false;
        }

        var eofRaw = rawOffsets[^1];
        var resolvedUnit = requestedUnit;

        if (resolvedUnit == AFileOffsetUnit.Auto)
        {
            // With a known size, the unit is picked by matching the sentinel: for an expected
            // 204800 bytes, a sentinel of 204800 means bytes, and a sentinel of 100 means sectors
            // (100 * 2048).
            if (expectedTotalDataBytes > 0)
            {
                if (eofRaw == (uint)expectedTotalDataBytes)
                {
                    resolvedUnit = AFileOffsetUnit.Bytes;
                }
                else if ((long)(eofRaw * (ulong)SectorSizeBytes) == expectedTotalDataBytes)
                {
                    resolvedUnit = AFileOffsetUnit.Sectors;
                }
                else
                {
                    error = $"Final A_FILE.HDT entry ({eofRaw}) matches neither expected byte length ({expectedTotalDataBytes}) nor sector count ({expectedTotalDataBytes / SectorSizeBytes}).";
                    return false;
                }
            }
            else
            {
                // Without a size, offsets that are all multiples of 2048 and end at 2048 or more
                // are taken as bytes; anything else, such as offsets 0, 10, 25, is read as sector
                // counts. An all-zero table resolves to sectors and then fails the positive-size
                // check.
                var looksSectorAligned = true;
                for (var i = 0; i < rawOffsets.Length; i++)
                {
                    if (rawOffsets[i] % SectorSizeBytes != 0)
                    {
                        looksSectorAligned = false;
                        break;
                    }
                }

                resolvedUnit = looksSectorAligned && eofRaw >= SectorSizeBytes
                    ? AFileOffsetUnit.Bytes
                    : AFileOffsetUnit.Sectors;
            }
        }

        // Sector offsets are widened to long before multiplying, so large sector counts do not
        // wrap.
        var totalBytes = resolvedUnit == AFileOffsetUnit.Bytes ? (long)eofRaw : eofRaw * (long)SectorSizeBytes;
        if (totalBytes <= 0 || totalBytes % SectorSizeBytes != 0)
        {
            error = $"Resolved A_FILE total size ({totalBytes}) must be positive and {SectorSizeBytes}-byte sector-aligned.";
            return false;
        }

        // This also covers an explicitly requested unit, which skips the sentinel matching above.
        if (expectedTotalDataBytes > 0 && totalBytes != expectedTotalDataBytes)
        {
            error = $"Resolved A_FILE total size ({totalBytes}) does not match expected {expectedTotalDataBytes} bytes.";
            return false;
        }

        // One entry per adjacent offset pair, with partition i spanning [offset i, offset i+1).
        var entries = new AFilePartitionEntry[RawOffsetCount - 1];
        for (var i = 0; i < entries.Length; i++)
        {
            // Multiplying in ulong keeps sector offsets from wrapping at 32 bits.
            var startRaw = resolvedUnit == AFileOffsetUnit.Bytes ? rawOffsets[i] : rawOffsets[i] * (ulong)SectorSizeBytes;
            var endRaw = resolvedUnit == AFileOffsetUnit.Bytes ? rawOffsets[i + 1] : rawOffsets[i + 1] * (ulong)SectorSizeBytes;
            var start = (long)startRaw;
            var end = (long)endRaw;
            // Offsets must not decrease; equal neighbours give an empty partition.
            if (end < start)
            {
                error = $"Partition {i} offset regression: end {end} < start {start}.";
                return false;
            }

            // Only byte-unit offsets can fail here, because sector offsets are multiplied by 2048.
            if (start % SectorSizeBytes != 0 || end % SectorSizeBytes != 0)
            {
                error = $"Partition {i} offsets [{start}..{end}) are not aligned to {SectorSizeBytes}-byte sectors.";
                return false;
            }

            var byteLength = end - start;
            // A missing key leaves overlaySpec null.
            s_overlayByPartition.TryGetValue(i, out var overlaySpec);
            entries[i] = new AFilePartitionEntry(
                Index: i,
                StartSector: checked((uint)(start / SectorSizeBytes)),
                SectorCount: checked((uint)(byteLength / SectorSizeBytes)),
                ByteOffset: start,
                ByteLength: byteLength,
                OverlaySpec: overlaySpec);
        }

        error = string.Empty;
        table = new AFilePartitionTable(entries, totalBytes, endianness, resolvedUnit);
        return true;
    }

    /// <summary>
    /// Binaries with a negative PartitionIndex are skipped; if two binaries share an index, the
    /// later one in the list wins.
    /// </summary>
    private static Dictionary<int, Slus01115BinarySpec> BuildOverlayLookup()
    {
        var map = new Dictionary<int, Slus01115BinarySpec>(Slus01115ModuleConstants.Binaries.Count);
        foreach (var binary in Slus01115ModuleConstants.Binaries)
        {
            if (binary.PartitionIndex < 0)
            {
                continue;
            }

            map[binary.PartitionIndex] = binary;
        }

        return map;
    }

    /// <summary>
    /// Static initialization sets this before TryParseCore first reads it, even though it is
    /// declared below the methods that use it.
    /// </summary>
    private static readonly Dictionary<int, Slus01115BinarySpec> s_overlayByPartition = BuildOverlayLookup();
}
