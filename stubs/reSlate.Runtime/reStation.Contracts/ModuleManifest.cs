// Stand-in for the reSlate runtime's module manifest: the module.recomp.json of a module package.
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using Foundation.Retro;

namespace reStation.Contracts;

/// <summary>
/// What a module package declares about itself: identity, the engine it needs, its entry assembly
/// and type, and its AOT recipe. Read from <c>module.recomp.json</c> (camelCase JSON).
/// </summary>
public sealed class ReStationModuleManifest
{
    public const string FileName = "module.recomp.json";

    /// <summary>
    /// camelCase names, enums as camelCase strings. A JSON null for a non-nullable member, or a
    /// missing required constructor argument, fails the read.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public int SchemaVersion { get; set; }
    public string ModuleId { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string PlatformId { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public string EngineId { get; set; } = string.Empty;
    /// <summary>Lowest engine version the module runs on; blank lets the launcher pick its default.</summary>
    public string? EngineVersion { get; set; }
    public string? CompatibleEngineTrack { get; set; }
    public IReadOnlyList<string>? SupportedEngineTracks { get; set; }
    public string ExecutionTierMode { get; set; } = string.Empty;
    /// <summary>Package-relative path of the AOT recipe file; blank means <c>aot-recipe.json</c>.</summary>
    public string? AotRecipe { get; set; }
    /// <summary>The recipe itself, inline in the manifest or stored here once loaded from its file.</summary>
    public AotRecipeSpec? AotRecipeSpec { get; set; }
    public string PreloadRomDir { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    /// <summary>File name of the module's assembly inside the package.</summary>
    public string EntryAssembly { get; set; } = string.Empty;
    /// <summary>Disc path of the boot executable the module stages before it starts.</summary>
    public string DefaultBootExecutable { get; set; } = string.Empty;
    /// <summary>Full name of the type in <see cref="EntryAssembly"/> that the host creates.</summary>
    public string ModuleTypeName { get; set; } = string.Empty;
    public RecompTimingMode DefaultFramerateMode { get; set; }
    /// <summary>Disc files the extracted-file lane must find; empty means the module's own list.</summary>
    public IReadOnlyList<DiscChecksumEntry> RequiredDiscChecksums { get; set; } = [];

    /// <summary>
    /// Reads a <c>module.recomp.json</c> file, or that entry at the root of a <c>.recomp</c> zip
    /// archive. A missing file throws FileNotFoundException; an archive without the entry, or JSON
    /// that does not form a manifest, throws InvalidDataException naming the source.
    /// </summary>
    public static ReStationModuleManifest LoadFromFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        if (!File.Exists(full))
        {
            throw new FileNotFoundException($"Module manifest not found: '{full}'.", full);
        }

        var source = full;
        string json;
        if (full.EndsWith(".recomp", StringComparison.OrdinalIgnoreCase))
        {
            source = $"{full}!{FileName}";
            json = ReadArchiveEntry(full);
        }
        else
        {
            json = File.ReadAllText(full);
        }

        try
        {
            return JsonSerializer.Deserialize<ReStationModuleManifest>(json, JsonOptions)
                ?? throw new InvalidDataException($"Module manifest '{source}' holds no object.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Module manifest '{source}' is not valid: {ex.Message}", ex);
        }
    }

    private static string ReadArchiveEntry(string archivePath)
    {
        ZipArchive archive;
        try
        {
            archive = ZipFile.OpenRead(archivePath);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException($"Module package '{archivePath}' is not a zip archive: {ex.Message}", ex);
        }

        using (archive)
        {
            // Only the root entry counts; separators and case are not significant.
            var entry = archive.Entries.FirstOrDefault(e =>
                    string.Equals(e.FullName.Replace('\\', '/'), FileName, StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidDataException($"Module package '{archivePath}' has no '{FileName}' entry.");
            using var reader = new StreamReader(entry.Open());
            return reader.ReadToEnd();
        }
    }
}

/// <summary>
/// One disc file the extracted-file lane needs. A blank hash or a null size skips that check; an
/// optional file may be absent.
/// </summary>
public sealed record DiscChecksumEntry(
    string RelativePath,
    string? ExpectedSha256 = null,
    long? ExpectedSizeBytes = null,
    bool IsRequired = true);
