// Stand-in for the runtime suite's recomp package manifest (reEngine.Core.Manifests): what engine
// resolution needs to know about a module package.
namespace reEngine.Core.Manifests;

public sealed class RecompPackageManifest
{
    public string? ModuleId { get; set; }

    public string? Title { get; set; }

    /// <summary>The engine the module runs on (e.g. <c>reSlate</c>).</summary>
    public string? EngineId { get; set; }

    /// <summary>The lowest engine version the module accepts.</summary>
    public string? EngineVersion { get; set; }

    /// <summary>The track used when <see cref="SupportedEngineTracks"/> is empty (e.g. <c>0.4.x</c>).</summary>
    public string? CompatibleEngineTrack { get; set; }

    public List<string>? SupportedEngineTracks { get; set; }
}
