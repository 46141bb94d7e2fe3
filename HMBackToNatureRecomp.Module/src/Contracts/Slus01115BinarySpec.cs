namespace HMBackToNatureRecomp.Module.Contracts;

/// <summary>Per-binary recompilation spec for one SLUS_011.15 / NTSC .EXE.</summary>
public sealed record Slus01115BinarySpec(
    int ExeId,
    string PartName,
    int PartitionIndex,
    byte OverlayId,
    string Slot,
    uint SlotBaseRamAddress,
    uint TextStartAddress,
    uint TextEndAddress,
    int TextSizeBytes,
    int BinarySizeBytes,
    int FunctionCount,
    string TextSha256Hex,
    bool IsOverlay);
