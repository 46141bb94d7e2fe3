
/*
 * Lists the kinds of impact an overlay RAM write can have, with None as the zero default.
 */
namespace HMBackToNatureRecomp.Module.Overlays;

public enum OverlayRamWriteImpact
{
    None = 0,
    ProtectedSlotBBssOverlap,
    ResidentTextOverwritten,
    SlotATextOverwritten,
    SlotBTextOverwritten
}
