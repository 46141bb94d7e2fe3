/*
 * Wraps an overlay recompiled module together with the binary spec it was checked against, so
 * callers get both the inner module's executable range and the spec's verified TEXT start, size
 * and hash. The constructor rejects any pairing where the spec is resident, the ExeIds differ, or
 * the TEXT size or hash is missing, so a constructed instance always holds a matched overlay pair.
 * Execution and compiled-entry lookups pass straight through to the inner module.
 */
using System;
using HMBackToNatureRecomp.Module.Contracts;
using reStation.Contracts;
using reStation.Core.Aot;

namespace HMBackToNatureRecomp.Module.Adapters;

/// <summary>
/// Validates TEXT-scoped overlay identity/content and forwards execution to the verified inner module.
/// Prevents resident or TEXT-less assets (like SYSTEM.CNF) entering the overlay pipeline.
/// </summary>
public sealed class TextScopedOverlayModuleAdapter : ITextScopedOverlayRecompModule, IRecompCompiledEntryLookup
{
    private readonly IOverlayRecompModule _inner;
    private readonly Slus01115BinarySpec _spec;

    public TextScopedOverlayModuleAdapter(IOverlayRecompModule inner, Slus01115BinarySpec spec)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _spec = spec ?? throw new ArgumentNullException(nameof(spec));

        if (!spec.IsOverlay)
        {
            throw new ArgumentException(
                $"Binary '{spec.PartName}' (ExeId {spec.ExeId}) is resident, not an overlay.",
                nameof(spec));
        }

        if (inner.ExeId != spec.ExeId)
        {
            throw new ArgumentException(
                $"Overlay ExeId mismatch: inner={inner.ExeId}, spec={spec.ExeId} ('{spec.PartName}').",
                nameof(spec));
        }

        // A zero or negative size or a blank hash fails here, so every content and verified-text
        // property below can rely on a positive size and a non-blank hash.
        if (spec.TextSizeBytes <= 0 || string.IsNullOrWhiteSpace(spec.TextSha256Hex))
        {
            throw new ArgumentException(
                $"Overlay '{spec.PartName}' requires positive TextSizeBytes and non-empty TextSha256Hex.",
                nameof(spec));
        }
    }

    public IOverlayRecompModule Inner => _inner;
    public Slus01115BinarySpec Spec => _spec;

    public int ExeId => _inner.ExeId;
    public string ExeName => _inner.ExeName;
    public uint TextStart => _inner.TextStart;
    public uint TextEnd => _inner.TextEnd;

    /// <summary>
    /// Load address, size and hash come from the spec, while TextStart and TextEnd come from the
    /// inner module; the constructor matches only ExeId, so these two ranges are never compared
    /// with each other.
    /// </summary>
    public uint LoadRamAddress => _spec.TextStartAddress;
    public int ContentSizeBytes => _spec.TextSizeBytes;
    public string ContentSha256Hex => _spec.TextSha256Hex;

    public uint VerifiedTextStart => _spec.TextStartAddress;
    public int VerifiedTextSizeBytes => _spec.TextSizeBytes;
    public string TextSha256Hex => _spec.TextSha256Hex;

    public bool TryExecuteFunction(IReStationCpu cpu, uint pc)
        => _inner.TryExecuteFunction(cpu, pc);

    /// <summary>
    /// When the inner module cannot answer the lookup itself, any pc in the half-open range
    /// [TextStart, TextEnd) counts as compiled, so TextEnd itself is excluded.
    /// </summary>
    public bool ContainsCompiledEntry(uint pc)
        => _inner is IRecompCompiledEntryLookup lookup
            ? lookup.ContainsCompiledEntry(pc)
            : pc >= TextStart && pc < TextEnd;
}
