/*
 * Holds the fixed identity, memory layout and binary catalog for the SLUS-01115 recompilation
 * module, and builds its default runtime manifest from those values. The address constants and the
 * Binaries table describe the same layout: the resident executable's text range repeats the first
 * entry, and both slot bases repeat the overlay entries. TryGetBinaryByExeId searches that table.
 * CreateDefaultManifest copies the identity and engine constants into a new
 * ReStationModuleManifest on each call.
 */
using System;
using System.Collections.Generic;
using reStation.Contracts;

namespace HMBackToNatureRecomp.Module.Contracts;

/// <summary>
/// Authoritative constants for the SLUS-01115 recompilation host. The asset pipeline
/// extracts 32 partitions and 14 lifted modules (resident SLUS plus 13 overlays).
/// </summary>
public static class Slus01115ModuleConstants
{
    public const int SchemaVersion = 1;

    public const string ModuleId = "meadowvalley-backtoearth-zenlenor-04";
    public const string Title = "MeadowValley BackToEarth (ZenleNor) 04";
    public const string DisplayName = "MeadowValley BackToEarth (ZenleNor) 04 (SLUS-01115)";
    public const string PlatformId = "ps1";
    public const string Version = "0.5.0";

    public const string EngineId = "reSlate";
    public const string EngineVersion = "0.4.0";
    public const string CompatibleEngineTrack = "0.4.x";

    public const string ExecutionTierMode = "aotWithJitFallback";
    public const string AotRecipeFileName = "aot-recipe.json";
    public const string PreloadRomDir = "data/rom";

    public const string SerialNumber = "SLUS-01115";

    /// <summary>Module entry assembly (folder runtime manifest and ReStation loader).</summary>
    public const string EntryAssembly = "MeadowValley-BackToEarth-ZenleNor-04.recomp.dll";

    public const string DefaultBootExecutable = "SLUS_011.15";
    public const string ModuleTypeName = "HMBackToNatureRecomp.Module.HMBackToNatureGameModule";

    /// <summary>
    /// These exe ids index the Binaries table: 2 is the entry for partition 10 and 3 the entry for
    /// partition 11.
    /// </summary>
    public const int SlusExeId = 0;
    public const int TitlePart10ExeId = 2;
    public const int CorePart11ExeId = 3;

    public const uint ResidentRamBase = 0x80010000u;
    /// <summary>
    /// Matches the first Binaries entry, whose TextSizeBytes of 227488 equals 0x80048B10 −
    /// 0x80011270 (0x378A0).
    /// </summary>
    public const uint ResidentTextStart = 0x80011270u;
    public const uint ResidentTextEnd = 0x80048B10u;
    /// <summary>
    /// Sits 8 bytes past ResidentTextStart, so it falls inside the resident text range.
    /// </summary>
    public const uint ResidentPc0 = 0x80011278u;
    public const string ResidentTextSha256Hex =
        "5814cf30b806dada1fde941102f21134d6dc73c981c61050841730c91d955ffd";

    /// <summary>
    /// Every Binaries entry tagged "Slot A" uses this base and every "Slot B" entry uses
    /// SlotBRamBase, so overlays sharing a slot occupy the same RAM.
    /// </summary>
    public const uint SlotARamBase = 0x800B7E20u;
    public const uint SlotBRamBase = 0x8012DDE8u;

    /// <summary>Part 11 BSS tail inside Slot B.</summary>
    public const uint Part11BssTailOverlapStart = 0x8012DDE8u;
    public const uint Part11BssTailOverlapEnd = 0x8012DE20u;

    /// <summary>
    /// These counts agree with the table: eleven entries are tagged "Slot A", two are tagged "Slot
    /// B", and with the resident entry that makes 14 rows.
    /// </summary>
    public const int OverlaySlotACount = 11;
    public const int OverlaySlotBCount = 2;
    public const int TotalLiftedModules = 14;
    /// <summary>
    /// Equals the sum of FunctionCount over all 14 Binaries rows: 428 for the resident executable
    /// plus 2147 across the overlays.
    /// </summary>
    public const int TotalNamedFunctions = 2575;

    public const int AFileHeaderSizeBytes = 132;
    /// <summary>
    /// There is one more offset than partitions, 33 against 32, and the header size of 132 is 33 ×
    /// 4.
    /// </summary>
    public const int AFileOffsetCount = 33;
    public const int AFilePartitionCount = 32;
    public const int AFileTotalSizeBytes = 133935104;

    public const uint VSyncStrideAddr = 0x8005E274u;
    public const uint ActiveOverlayIdAddr = 0x8005E39Cu;
    public const uint SubmodeStateAddr = 0x80070CC0u;
    public const uint DialogueActiveAddr = 0x8006C904u;
    public const uint CoreEngineFlags0Addr = 0x8006C844u;
    public const uint CoreEngineUiModalMask = 0x18000000u;
    public const uint PadHeldStateAddr = 0x8005E874u;
    public const uint PlayerStatusFlagsAddr = 0x80071A6Cu;
    public const uint Part11UiStateAddr = 0x80126FE0u;
    public const uint Part11UiMenuModeAddr = 0x801273DCu;
    public const uint Part11MapUiModalAddr = 0x80128420u;
    public const uint HudInventoryStateAddr = 0x8012D52Cu;
    public const uint ShopMenuStateAddr = 0x8012D79Cu;
    public const uint EventScriptCtxAddr = 0x800A0378u;
    public const uint TitlePhaseAddr = 0x800C4A24u;
    public const uint FarmerPosAddr = 0x80071B00u;
    public const uint CoopAnimalsAddr = 0x800742ECu;
    public const uint BarnNpcActorsAddr = 0x800749F4u;

    /// <summary>
    /// Extra module ids kept next to ModuleId.
    /// </summary>
    public static readonly string[] LegacyModuleIds =
    {
        "hmbacktonature-recomp",
    };

    /// <summary>
    /// The first entry is the same string as CompatibleEngineTrack. CreateDefaultManifest passes
    /// this array to the manifest.
    /// </summary>
    public static readonly string[] SupportedEngineTracks =
    {
        "0.4.x",
        "0.3.x",
    };

    /// <summary>
    /// Rows are ordered by ExeId, which equals each row's index. PartitionIndex is −1 for the
    /// non-overlay resident executable, and each overlay row's text range lies after its slot base.
    /// </summary>
    public static readonly IReadOnlyList<Slus01115BinarySpec> Binaries = new[]
    {
        new Slus01115BinarySpec(0, "SLUS_011.15", -1, 0x00, "Resident", 0x80010000u, 0x80011270u, 0x80048B10u, 227488, 323584, 428, "5814cf30b806dada1fde941102f21134d6dc73c981c61050841730c91d955ffd", false),
        new Slus01115BinarySpec(1, "OVL_part08_id04.EXE", 8, 0x04, "Slot A", 0x800B7E20u, 0x800B8014u, 0x800B8500u, 1260, 2048, 5, "1187fb375881d05d482751f0fb9a8155bf55be900ff2a2e44d3d75385e1429a3", true),
        new Slus01115BinarySpec(2, "OVL_part10_id05.EXE", 10, 0x05, "Slot A", 0x800B7E20u, 0x800B889Cu, 0x800BB7BCu, 12064, 16384, 23, "5a57095fa8f06baf0dee426396799048ee2d637c6135a9b7cee6fb19e8cc4123", true),
        new Slus01115BinarySpec(3, "OVL_part11_id06.EXE", 11, 0x06, "Slot A", 0x800B7E20u, 0x800BBC34u, 0x80121780u, 416588, 483328, 1541, "14e0b2aacee45213a058b22523401dc624873ceeff0520f9414315c0f4d86bec", true),
        new Slus01115BinarySpec(4, "OVL_part15_id10.EXE", 15, 0x10, "Slot B", 0x8012DDE8u, 0x8012E15Cu, 0x80137584u, 37928, 98304, 138, "83a728b658ea9c5b69810ae622625f57c50957bf17e4eb920b6ef70c5bef11ec", true),
        new Slus01115BinarySpec(5, "OVL_part17_id07.EXE", 17, 0x07, "Slot A", 0x800B7E20u, 0x800B7E38u, 0x800BB454u, 13852, 26624, 61, "44e8fe24cdbfd489c12d9d45afb62aa52fb859a3d98b40575ea6492fbaf23365", true),
        new Slus01115BinarySpec(6, "OVL_part19_id08.EXE", 19, 0x08, "Slot A", 0x800B7E20u, 0x800B7ED8u, 0x800BBD74u, 16028, 32768, 76, "2338853e01bd0ad2d4bfa82be4d6d0b3d05145260a0f413e7191df11b3faf99e", true),
        new Slus01115BinarySpec(7, "OVL_part21_id09.EXE", 21, 0x09, "Slot A", 0x800B7E20u, 0x800B7E3Cu, 0x800BBA84u, 15432, 36864, 67, "9b4aac3ded3ee9b58b8418241a722c9bf35b58e2e76c2c4ab764ef7e872e1c4a", true),
        new Slus01115BinarySpec(8, "OVL_part23_id0a.EXE", 23, 0x0A, "Slot A", 0x800B7E20u, 0x800B7EA4u, 0x800BB860u, 14780, 34816, 55, "449d87db27f394ed2054ac74d697c094b57e4bf615f65cce3040ef91f41b898f", true),
        new Slus01115BinarySpec(9, "OVL_part25_id0b.EXE", 25, 0x0B, "Slot A", 0x800B7E20u, 0x800B7EB4u, 0x800BBB40u, 15500, 34816, 65, "c69b1211830881fe3b9b3eacce378cae65bb50476d3c2674ea2dd8bd0897a747", true),
        new Slus01115BinarySpec(10, "OVL_part27_id0c.EXE", 27, 0x0C, "Slot A", 0x800B7E20u, 0x800B7EECu, 0x800BAC60u, 11636, 57344, 53, "c236f676b8d3224c944851576576c3feab97cd0e5a844614be2fc30cfa69a3ac", true),
        new Slus01115BinarySpec(11, "OVL_part28_id0d.EXE", 28, 0x0D, "Slot A", 0x800B7E20u, 0x800B7E24u, 0x800B936Cu, 5448, 12288, 27, "4f9f7cedeb4b8ea6b9a1b5197811bb846d578b1e37b1b7c6ab391fe8c919f2ad", true),
        new Slus01115BinarySpec(12, "OVL_part30_id0f.EXE", 30, 0x0F, "Slot B", 0x8012DDE8u, 0x8012EFECu, 0x80133F70u, 20356, 28672, 30, "15d8a51448b7b28ee9fecbff0c0d4d3ef8c35e3320b21b70475b733586fafe33", true),
        new Slus01115BinarySpec(13, "OVL_part31_id0e.EXE", 31, 0x0E, "Slot A", 0x800B7E20u, 0x800B7FCCu, 0x800B87F0u, 2084, 4096, 6, "b3c591b5bbc033be05fc5d54eba90567e20ad3b1113726ce859a3e64b47bcab1", true),
    };

    /// <summary>
    /// Scans the table linearly, so it does not depend on ExeId matching the row index. It returns
    /// the first row with a matching id, or null for any id outside 0–13.
    /// </summary>
    public static Slus01115BinarySpec? TryGetBinaryByExeId(int exeId)
    {
        foreach (var spec in Binaries)
        {
            if (spec.ExeId == exeId)
            {
                return spec;
            }
        }

        return null;
    }

    /// <summary>Default folder manifest (target ps1 / 0.5.0).</summary>
    public static ReStationModuleManifest CreateDefaultManifest() => new()
    {
        SchemaVersion = SchemaVersion,
        ModuleId = ModuleId,
        Title = Title,
        DisplayName = DisplayName,
        PlatformId = PlatformId,
        Version = Version,
        EngineId = EngineId,
        EngineVersion = EngineVersion,
        CompatibleEngineTrack = CompatibleEngineTrack,
        SupportedEngineTracks = SupportedEngineTracks,
        ExecutionTierMode = ExecutionTierMode,
        AotRecipe = AotRecipeFileName,
        PreloadRomDir = PreloadRomDir,
        SerialNumber = SerialNumber,
        EntryAssembly = EntryAssembly,
        DefaultBootExecutable = DefaultBootExecutable,
        ModuleTypeName = ModuleTypeName,
        DefaultFramerateMode = global::Foundation.Retro.RecompTimingMode.Ps1ScreenRewrite,
    };
}
