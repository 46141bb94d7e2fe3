// Stand-in for the reSlate runtime's disc manifest: <data>/gamedata/disc_manifest.json in the form both disc-manifest migrators treat as current.
using System.Text.Json;
using Foundation.Core;

namespace reStation.Core.DiscIngestion;

public sealed class DiscManifest
{
    public const string FileName = "disc_manifest.json";

    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    public int SchemaVersion { get; init; } = 1;
    public string ModuleId { get; init; } = string.Empty;
    public string SerialNumber { get; init; } = string.Empty;
    public string VolumeId { get; init; } = string.Empty;

    /// <summary>Full path of the ingested image when it lies in the data folder, else empty.</summary>
    public string PrimaryImagePath { get; init; } = string.Empty;

    /// <summary>UTC time of the ingest, round-trip ("O") format.</summary>
    public string VerifiedAtUtc { get; init; } = string.Empty;

    public IReadOnlyList<DiscManifestFile> Files { get; init; } = [];

    /// <summary>
    /// Reads <c>&lt;dataDir&gt;/gamedata/disc_manifest.json</c>; null when it is missing or is not a
    /// JSON object.
    /// </summary>
    public static DiscManifest? TryLoad(string dataDir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataDir);
        var root = Path.GetFullPath(dataDir);
        var path = AppEnvironment.AssertPathContained(Path.Combine(root, "gamedata", FileName), root);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<DiscManifest>(File.ReadAllText(path), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>One extracted disc file: its forward-slash path under gamedata and its lowercase SHA-256.</summary>
public sealed class DiscManifestFile
{
    public string RelativeFile { get; init; } = string.Empty;
    public string Sha256Hex { get; init; } = string.Empty;
}
