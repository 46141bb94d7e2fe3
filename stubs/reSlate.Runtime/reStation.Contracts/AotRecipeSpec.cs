// Stand-in for the reSlate runtime's AOT recipe: the aot-recipe.json beside a module package.
namespace reStation.Contracts;

/// <summary>
/// How a module's ahead-of-time compiled code is found: the companion assembly that holds the
/// compiled guest functions. Read with <see cref="ReStationModuleManifest.JsonOptions"/>.
/// </summary>
public sealed class AotRecipeSpec
{
    /// <summary>File name of the companion assembly, e.g. <c>X.Generated.dll</c>.</summary>
    public string? GeneratedCacheAssemblyName { get; set; }

    /// <summary>Throws InvalidDataException naming <paramref name="source"/> for a missing or wrong field.</summary>
    public void Validate(string source)
    {
        var name = GeneratedCacheAssemblyName?.Trim();
        if (string.IsNullOrEmpty(name))
        {
            throw new InvalidDataException($"AOT recipe '{source}': 'generatedCacheAssemblyName' is missing.");
        }

        // The name must be a bare "<assembly name>.dll": readers drop the extension to get the
        // assembly name, so "X.Generated" without ".dll" would be read as "X".
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains('\\')
            || name.Length <= ".dll".Length
            || !name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"AOT recipe '{source}': 'generatedCacheAssemblyName' must be an assembly file name ending in .dll, got '{name}'.");
        }
    }
}
