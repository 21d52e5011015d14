/*
 * Immutable value holding an entry name, a record count and a saturation flag.
 */
namespace ZalvaDex.Core.Models;

public readonly record struct MemberlessArtifact(string EntryName, int RecordCount, bool CountSaturated);
