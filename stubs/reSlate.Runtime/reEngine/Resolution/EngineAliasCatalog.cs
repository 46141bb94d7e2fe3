// Stand-in for the runtime suite's engine alias catalog (reEngine.Core.Resolution).
namespace reEngine.Core.Resolution;

public static class EngineAliasCatalog
{
    // reSlate is the player of the reStation runtime: one engine under two ids.
    private static readonly string[] SlateIds = { "reSlate", "reStation" };

    /// <summary>
    /// The ids one engine is installed under, the given one's spelling aside: <c>reSlate</c> and
    /// <c>reStation</c> give both (reSlate first); any other id gives itself; a blank id gives none.
    /// </summary>
    public static IEnumerable<string> GetEquivalentIds(string engineId)
    {
        if (string.IsNullOrWhiteSpace(engineId))
            return Array.Empty<string>();

        var id = engineId.Trim();
        return SlateIds.Contains(id, StringComparer.OrdinalIgnoreCase) ? SlateIds : new[] { id };
    }
}
