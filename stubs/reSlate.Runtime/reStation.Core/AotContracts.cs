// Stand-in for the reSlate runtime's AOT lookup contract.
namespace reStation.Core.Aot;

/// <summary>Tells whether a pc is the entry of a compiled function.</summary>
public interface IRecompCompiledEntryLookup
{
    bool ContainsCompiledEntry(uint pc);
}
