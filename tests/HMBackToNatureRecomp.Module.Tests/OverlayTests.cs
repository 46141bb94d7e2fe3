// M11: the dual-slot overlay tracker — activation, RAM-write impact, verification, OVLY chunk save and restore.
using System.Buffers.Binary;
using HMBackToNatureRecomp.Module.Contracts;
using HMBackToNatureRecomp.Module.Hooks;
using HMBackToNatureRecomp.Module.Overlays;
using HMBackToNatureRecomp.Module.Tests.TestSupport;
using reStation.Core.Cpu;

namespace HMBackToNatureRecomp.Module.Tests;

public sealed class OverlayTests
{
    /// <summary>
    /// The lookup is by ExeId and its result is forced non-null, so these tests only use ids the
    /// constants define, such as 3, 4 and 12.
    /// </summary>
    private static Slus01115BinarySpec Spec(int exeId) => Slus01115ModuleConstants.TryGetBinaryByExeId(exeId)!;

    /// <summary>
    /// The chunk is stored under a single tag; the missing-chunk case passes "ovly", which shows
    /// the tag lookup is case-sensitive.
    /// </summary>
    private static Dictionary<string, byte[]> Chunks(byte[] ovly, string tag = "OVLY") => new() { [tag] = ovly };

    [Fact]
    public void Module_TracksGuestWritesSyncsTheOverlayIdAndRoundTripsTheOVLYChunk()
    {
        using var kit = new ModuleTestKit();
        var module = kit.Boot(kit.Host());
        var tracker = ((Slus01115SubTickHook)module.SubTickHook).OverlayTracker!;
        // The chunk carries the game overlay id plus the specs for Slot A and Slot B; restoring it
        // fills both slots of the tracker.
        var saved = DualSlotOverlayChunkCodec.Serialize(0x06, Spec(3), Spec(4));
        Assert.True(module.TryRestoreQuickSaveChunks(Chunks(saved), out var error), error);
        Assert.Equal((3, 4), (tracker.ActiveSlotAExeId, tracker.ActiveSlotBExeId));

        kit.Cpu.Write32(0x800B_BC34, 0x1234_5678); // a guest store into Part 11's text in Slot A
        // Only the slot whose text range holds the written address is marked dirty.
        Assert.True(tracker.IsSlotATextDirty);
        Assert.False(tracker.IsSlotBTextDirty);

        // RAM is checked against the staged overlays. Slot A fails and is named in the message,
        // and checking does not clear the dirty flag.
        var check = tracker.VerifyActiveSlotsInRam(kit.Cpu.Ram);
        Assert.False(check.IsValid);
        Assert.False(check.SlotAValid);
        Assert.True(check.IsPart11CoResident);
        Assert.StartsWith("Slot A overlay 'OVL_part11_id06.EXE'", check.DiagnosticMessage);
        Assert.True(tracker.IsSlotATextDirty);

        kit.Cpu.Write32(Slus01115ModuleConstants.ActiveOverlayIdAddr, 0x14);
        // At tick end the module reads the game's active overlay id from RAM, so the next save
        // carries 0x14 and not the restored 0x06.
        module.OnTickEnd(kit.Cpu);
        Assert.True(DualSlotOverlayChunkCodec.TryDeserialize(module.CreateQuickSaveChunks()["OVLY"], out var snapshot, out error), error);
        // The snapshot holds the synced 0x14, then ExeIds 3 and 4, each followed by the overlay id
        // that belongs to its spec.
        Assert.Equal(new DualSlotOverlaySnapshot(1, 0x14, 3, 0x06, 4, 0x10), snapshot);
    }

    [Fact]
    public void Activation_FillsOnlyItsOwnSlotAndRefusesResidentOrUnknownIds()
    {
        var tracker = new DualSlotOverlayTracker();
        // An empty tracker verifies as valid with null per-slot results, because nothing is staged
        // to check.
        Assert.True(tracker.VerifyActiveSlotsInRam(new byte[PsxBus.RamSize]) is { IsValid: true, SlotAValid: null, SlotBValid: null });

        tracker.ActivateOverlay(3);
        tracker.RecordGuestRamWrite(0x800B_BC34, 4);
        // ExeId 3 went to Slot A and ExeId 12 goes to Slot B; filling B leaves A's dirty flag set,
        // and the game overlay id follows the last activation (0x0F for 12).
        tracker.ActivateOverlay(12);
        Assert.True(tracker.IsSlotATextDirty);
        Assert.True(tracker.IsPart11CoResidentWithSlotB);
        Assert.Equal((3, 12, (byte)0x0F), (tracker.ActiveSlotAExeId, tracker.ActiveSlotBExeId, tracker.ActiveGameOverlayId));

        tracker.ActivateOverlay(5);
        // Loading a new overlay into Slot A clears that slot's dirty flag and leaves Slot B as it
        // was.
        Assert.False(tracker.IsSlotATextDirty);
        Assert.Equal((5, 12), (tracker.ActiveSlotAExeId, tracker.ActiveSlotBExeId));
        // The resident binary and an id past the table throw different exceptions, and neither
        // failed call changes either slot.
        Assert.Throws<ArgumentException>(() => tracker.ActivateOverlay(Slus01115ModuleConstants.SlusExeId));
        Assert.Throws<ArgumentOutOfRangeException>(() => tracker.ActivateOverlay(14));
        Assert.Equal((5, 12), (tracker.ActiveSlotAExeId, tracker.ActiveSlotBExeId));
    }

    [Theory]
    [InlineData(0x0001_0000u, 4u, true, OverlayRamWriteImpact.None)]                      // below resident text
    [InlineData(0x0004_8B0Cu, 0x8_0000u, true, OverlayRamWriteImpact.ResidentTextOverwritten)] // first match wins
    [InlineData(0x0004_8B10u, 4u, true, OverlayRamWriteImpact.None)]                      // gap before the slots
    [InlineData(0x000B_BC30u, 8u, true, OverlayRamWriteImpact.SlotATextOverwritten)]
    [InlineData(0x000B_BC34u, 4u, false, OverlayRamWriteImpact.None)]                     // no overlay staged
    [InlineData(0x0012_E15Cu, 4u, true, OverlayRamWriteImpact.SlotBTextOverwritten)]
    [InlineData(0x0012_DE1Cu, 4u, true, OverlayRamWriteImpact.ProtectedSlotBBssOverlap)]
    [InlineData(0x0012_DE20u, 4u, true, OverlayRamWriteImpact.None)]                      // just past the shared BSS
    [InlineData(0x0013_8000u, 4u, true, OverlayRamWriteImpact.None)]                      // above every protected band
    public void RamWrite_ImpactClasses(uint physAddr, uint length, bool staged, OverlayRamWriteImpact expected)
    {
        var tracker = new DualSlotOverlayTracker();
        if (staged)
        {
            // Staging ExeIds 3 and 4 gives both slots text ranges; without this step, writes into
            // slot text report None.
            tracker.ActivateOverlay(3);
            tracker.ActivateOverlay(4);
        }

        // The address is physical, without the 0x8000_0000 base the guest uses. The second row's
        // 0x8_0000-byte write covers several bands, but only the first match is reported.
        Assert.Equal(expected, tracker.RecordPhysicalRamWrite(physAddr, length));

        Assert.Equal(expected == OverlayRamWriteImpact.SlotATextOverwritten, tracker.IsSlotATextDirty);
        Assert.Equal(expected == OverlayRamWriteImpact.SlotBTextOverwritten, tracker.IsSlotBTextDirty);
        // Only text overwrites set a dirty flag, and a write into the shared Slot B BSS is counted
        // as ignored instead.
        Assert.Equal(expected == OverlayRamWriteImpact.ProtectedSlotBBssOverlap ? 1 : 0, tracker.ProtectedOverlapWritesIgnored);
    }

    [Theory]
    [InlineData("length", "length 23")]
    [InlineData("magic", "magic")]
    [InlineData("version", "version 2")]
    [InlineData("flags", "slot flags 0x05")]
    [InlineData("inactive-with-id", "slot B is marked inactive")]
    [InlineData("resident", "invalid overlay ExeId 0")]
    [InlineData("wrong-slot", "belongs to Slot B, not Slot A")]
    [InlineData("overlay-id", "overlay ID mismatch")]
    [InlineData("missing", "missing required 'OVLY'")]
    public void CorruptOVLYChunks_AreRefusedAndLeaveTheState(string corruption, string errorFragment)
    {
        using var kit = new ModuleTestKit();
        var module = kit.Boot(kit.Host());
        var good = DualSlotOverlayChunkCodec.Serialize(0x06, Spec(3), null);
        // The good chunk is restored first, so every later refusal can be compared against known
        // state.
        Assert.True(module.TryRestoreQuickSaveChunks(Chunks(good), out _));
        var bad = (byte[])good.Clone();
        switch (corruption)
        {
            // Cutting the chunk to 23 bytes makes the length check fail before any field is read.
            case "length": bad = bad[..23]; break;
            case "magic": bad[0] ^= 0xFF; break;
            case "version": bad[4] = 2; break;
            // The good chunk has only Slot A active, so its flag byte is 0x01; setting 0x04 gives
            // the 0x05 the error reports.
            case "flags": bad[7] |= 0x04; break;
            // Writes ExeId 4 at offset 16 while the flags still mark Slot B as inactive.
            case "inactive-with-id": BinaryPrimitives.WriteInt32LittleEndian(bad.AsSpan(16), 4); break;
            // Offset 8 holds Slot A's ExeId; 0 is the resident binary and is rejected.
            case "resident": BinaryPrimitives.WriteInt32LittleEndian(bad.AsSpan(8), 0); break;
            // ExeId 4 is a real overlay, but it is placed in Slot A.
            case "wrong-slot": BinaryPrimitives.WriteInt32LittleEndian(bad.AsSpan(8), 4); break;
            // Byte 12 no longer matches the overlay id from Slot A's spec.
            case "overlay-id": bad[12] = 0x07; break;
        }

        Assert.False(module.TryRestoreQuickSaveChunks(Chunks(bad, corruption == "missing" ? "ovly" : "OVLY"), out var error));

        Assert.Contains(errorFragment, error);
        // After any refusal the module saves exactly the good chunk again, so a failed restore
        // changes nothing.
        Assert.Equal(good, module.CreateQuickSaveChunks()["OVLY"]);
    }
}
