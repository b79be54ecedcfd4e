/*
 * Keeps one name per browser document in a process-wide concurrent map, and in a second map the
 * first owner that claimed each document. A document keeps the first non-blank name adopted for
 * it, or the first random name generated for it, until Forget removes both map entries. Only that
 * first owner receives the stored name from ClaimExclusive; later owners get throwaway names.
 */
using System.Collections.Concurrent;

namespace MetaFOAM;

/// <summary>
/// Session names. Each browser document (by its UUID) gets a user-chosen name if it has one,
/// else a random <c>adjective-animal-place-noun</c>.
/// </summary>
public static class SessionName
{
    static readonly ConcurrentDictionary<Guid, string> Names = new();

    /// <summary>The owner that first claimed each document's stable session name.</summary>
    static readonly ConcurrentDictionary<Guid, Guid> ExclusiveOwners = new();

    /// <summary>
    /// Registers the client-supplied name for a document (first registration wins) and returns
    /// the document's effective name. With no name supplied, returns the existing name or null.
    /// </summary>
    public static string? Adopt(Guid document, string? name)
    {
        // A blank name only reads. Otherwise the name is trimmed and GetOrAdd keeps any earlier
        // value, so a second call with a different name still returns the first one.
        if (string.IsNullOrWhiteSpace(name)) return Names.TryGetValue(document, out var existing) ? existing : null;
        return Names.GetOrAdd(document, name.Trim());
    }

    /// <summary>The document's name, generating (and remembering) a random one if needed.</summary>
    public static string Shared(Guid document) => Names.GetOrAdd(document, _ => RandomName.Generate());

    /// <summary>
    /// Claims the name for an OpenFOAM process owned by <paramref name="owner"/>. The first
    /// owner for a document gets its stable session name; any other owner gets a fresh random
    /// name that is not remembered.
    /// </summary>
    public static string ClaimExclusive(Guid document, Guid owner)
    {
        // GetOrAdd returns the stored owner, so the same owner claiming again also gets the stable
        // name. The random name given to any other owner is never stored.
        var adopted = ExclusiveOwners.GetOrAdd(document, owner) == owner;
        return adopted ? Shared(document) : RandomName.Generate();
    }

    /// <summary>
    /// Records <paramref name="owner"/> as the document's exclusive owner if none is set yet and
    /// adopts the client-supplied name. Does nothing when no name is supplied.
    /// </summary>
    public static void AdoptExclusive(Guid document, Guid owner, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        // Sets the owner only if none exists and ignores the result, so the name is adopted even
        // when another owner already holds the document.
        ExclusiveOwners.GetOrAdd(document, owner);
        Adopt(document, name);
    }

    /// <summary>Forgets the document's name and resets its exclusive ownership; the next access re-mints.</summary>
    public static void Forget(Guid document)
    {
        // Both entries are removed, so the next Shared or ClaimExclusive call starts fresh, with a
        // new random name and a new first owner.
        Names.TryRemove(document, out _);
        ExclusiveOwners.TryRemove(document, out _);
    }
}
