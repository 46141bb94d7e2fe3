// M12: the A_FILE partition table — header parse, byte order and offset unit, overlay map, bounded reads.
using System.Buffers.Binary;
using HMBackToNatureRecomp.Module.Partitions;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class PartitionTests
{
    private const long RetailBytes = 133_935_104; // 65398 sectors

    /// <summary>Partition i starts at sector step * i; the 33rd offset is the end sentinel.</summary>
    private static uint[] Offsets(bool sectors, uint step = 2000, uint endSectors = 65_398)
    {
        // 32 partition starts plus the end sentinel. The byte form multiplies each value by 2048,
        // e.g. partition 11 starts at 22,000 sectors, which is 45,056,000 bytes.
        var offsets = new uint[33];
        for (var i = 0; i < 32; i++) offsets[i] = (uint)i * step;
        offsets[32] = endSectors;
        return sectors ? offsets : offsets.Select(o => o * 2048).ToArray();
    }

    private static byte[] Header(uint[] offsets, bool bigEndian = false)
    {
        // 33 four-byte offsets make up the 132-byte header; 131 bytes is refused.
        var bytes = new byte[132];
        for (var i = 0; i < 33; i++)
        {
            if (bigEndian) BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(4 * i), offsets[i]);
            else BinaryPrimitives.WriteUInt32LittleEndian(bytes.AsSpan(4 * i), offsets[i]);
        }

        return bytes;
    }

    [Fact]
    public void TableFromTheHeaderFile_MapsPartitionsToOverlaysAndBoundsReads()
    {
        var dir = Directory.CreateTempSubdirectory("mtests-b-");
        try
        {
            var hdt = Path.Combine(dir.FullName, "A_FILE.HDT");
            // The header is written with byte offsets, and only the header file is passed, so no
            // data archive is checked.
            File.WriteAllBytes(hdt, Header(Offsets(sectors: false)));

            var table = AFilePartitionTable.LoadFromFiles(hdt);

            Assert.Equal((32, 65_398u), (table.PartitionCount, table.TotalSectorCount));
            Assert.True(table.TryGetPartitionForOverlay(3, out var part11));
            // Partition 11 starts at 11 × 2000 = 22,000 sectors, is 2000 sectors long and maps to
            // overlay ExeId 3.
            Assert.Equal((11, 22_000u, 2000u, 3), (part11.Index, part11.StartSector, part11.SectorCount, part11.OverlaySpec!.ExeId));
            // The last partition runs to the sentinel: 65,398 − 31 × 2000 = 3398 sectors.
            Assert.Equal(3398u, table.GetPartition(31).SectorCount);
            Assert.False(table.TryGetPartitionForOverlay(0, out _)); // the resident binary has no partition
            // Partition 11 holds 2000 × 2048 = 4,096,000 bytes. The first call covers exactly that
            // many, and the second asks for one byte more.
            Assert.True(table.ValidatePartitionRange(11, 2000 * 2048, 0, out _));
            Assert.False(table.ValidatePartitionRange(11, 1, 2000 * 2048, out var error));
            Assert.Contains("exceeds size", error);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }

    [Theory]
    [InlineData(false, false, RetailBytes, AFileEndianness.LittleEndian, AFileOffsetUnit.Bytes)]
    [InlineData(false, true, RetailBytes, AFileEndianness.LittleEndian, AFileOffsetUnit.Sectors)]
    [InlineData(true, true, RetailBytes, AFileEndianness.BigEndian, AFileOffsetUnit.Sectors)]
    [InlineData(false, false, 0L, AFileEndianness.LittleEndian, AFileOffsetUnit.Bytes)]   // no size: all aligned
    [InlineData(false, true, 0L, AFileEndianness.LittleEndian, AFileOffsetUnit.Sectors)]  // no size: not aligned
    public void EndiannessAndUnit_Detection(bool bigEndian, bool sectors, long expectedTotal, AFileEndianness endian, AFileOffsetUnit unit)
    {
        // With expectedTotal 0 the unit comes from alignment: byte offsets are all multiples of
        // 2048, while sector offsets such as 2000 are not.
        Assert.True(AFilePartitionTable.TryParse(Header(Offsets(sectors), bigEndian), out var table, out var error, expectedTotal), error);

        // Whichever form the header used, the table reports bytes: the total is 65,398 × 2048, and
        // partition 30 starts at 30 × 2000 × 2048.
        Assert.Equal((endian, unit, RetailBytes), (table!.DetectedEndianness, table.DetectedUnit, table.TotalByteLength));
        Assert.Equal(30L * 2000 * 2048, table.GetPartition(30).ByteOffset);
    }

    [Theory]
    [InlineData("short", "132-byte")]
    [InlineData("first", "First A_FILE.HDT offset must be 0")]
    [InlineData("regression", "offset regression")]
    [InlineData("unaligned", "not aligned")]
    [InlineData("sentinel", "matches neither")]
    [InlineData("expected", "must be 2048-byte sector-aligned")]
    public void InvalidHeaders_AreRefused(string fault, string errorFragment)
    {
        var offsets = Offsets(sectors: false);
        long expected = RetailBytes;
        switch (fault)
        {
            // Each case changes one thing: a nonzero first offset, partition 5 starting before
            // partition 4, an odd byte offset, a sentinel 2048 bytes past the expected total, or
            // an expected total that is not a multiple of 2048.
            case "first": offsets[0] = 2048; break;
            case "regression": offsets[5] = offsets[4] - 2048; break;
            case "unaligned": offsets[5] += 1; break;
            case "sentinel": offsets[32] += 2048; break;
            case "expected": expected = 1000; break;
        }

        var header = fault == "short" ? Header(offsets)[..131] : Header(offsets);

        Assert.False(AFilePartitionTable.TryParse(header, out var table, out var error, expected));
        // A refused header gives no table, only the error text.
        Assert.Null(table);
        Assert.Contains(errorFragment, error);
    }

    [Fact]
    public void DataArchive_MustExistAndMatchTheHeaderSize()
    {
        var dir = Directory.CreateTempSubdirectory("mtests-b-");
        try
        {
            const long total = 64 * 2048;
            var hdt = Path.Combine(dir.FullName, "A_FILE.HDT");
            var data = Path.Combine(dir.FullName, "A_FILE.BIN");
            // 31 partitions of 2 sectors start at 0 through 62, and the sentinel at 64 makes the
            // last partition 2 sectors.
            File.WriteAllBytes(hdt, Header(Offsets(sectors: true, step: 2, endSectors: 64)));

            // Without the data archive the load throws; with an archive one byte short of 64 ×
            // 2048 it throws a size mismatch.
            Assert.Throws<FileNotFoundException>(() => AFilePartitionTable.LoadFromFiles(hdt, data, total));
            using (var stream = File.Create(data)) stream.SetLength(total - 1);
            Assert.Contains("size mismatch", Assert.Throws<InvalidDataException>(() => AFilePartitionTable.LoadFromFiles(hdt, data, total)).Message);
            // OpenWrite opens the existing file without truncating it, and SetLength grows it to
            // the exact size, which then loads.
            using (var stream = File.OpenWrite(data)) stream.SetLength(total);
            Assert.Equal(total, AFilePartitionTable.LoadFromFiles(hdt, data, total).TotalByteLength);
        }
        finally
        {
            dir.Delete(recursive: true);
        }
    }
}
