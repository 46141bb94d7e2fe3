// Stand-in for the reSlate runtime's frame timing mode that a module manifest names.
namespace Foundation.Retro;

/// <summary>How a recompiled module paces its frames.</summary>
public enum RecompTimingMode
{
    /// <summary>Frames follow the guest's own screen rewrites (vertical blank cadence).</summary>
    Ps1ScreenRewrite,
}
