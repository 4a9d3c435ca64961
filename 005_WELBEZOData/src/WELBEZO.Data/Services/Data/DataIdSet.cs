/*
 * Builds a set of ids, dropping null, empty and whitespace entries and comparing ordinally.
 */
namespace WELBEZO.Data.Services.Data;

internal static class DataIdSet
{
    internal static HashSet<string> Create(IEnumerable<string> ids)
    {
        return ids
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
    }
}
