/*
 * Immutable result of one save migration: copied memcard and quick-save counts plus warnings.
 */
using System.Collections.Generic;
using System.Text.Json;
using Foundation.Core;

namespace HMBackToNatureRecomp.Launcher.Saves
{
    internal sealed record SaveMigrationReport(
        int CopiedMemcards,
        int CopiedQuickSaves,
        IReadOnlyList<string> Warnings);
}
