// Stand-in for the runtime suite's recomp package reader (reEngine.Core.Manifests).
namespace reEngine.Core.Manifests;

public static class RecompPackageReader
{
    /// <summary>
    /// The folder a module package lives in: for a <c>module.recomp.json</c> the folder that holds
    /// it, for a <c>.recomp</c> archive the folder that holds the archive. Null when the package
    /// file does not exist.
    /// </summary>
    public static string? ResolveModuleRootDirectory(string modulePath)
    {
        if (string.IsNullOrWhiteSpace(modulePath))
            return null;

        var full = Path.GetFullPath(modulePath);
        return File.Exists(full) ? Path.GetDirectoryName(full) : null;
    }
}
