using Zenvavel.Framework.Core.Realtime;

namespace Zenvavel.Framework.Web.Realtime;

/// <summary>The declared realms, by prefix; a later declaration of a prefix replaces an earlier one.</summary>
internal sealed class RealtimeRealmCatalog
{
    private readonly Dictionary<string, RealtimeRealmDescriptor> _byPrefix = new(StringComparer.Ordinal);

    public RealtimeRealmCatalog(IEnumerable<RealtimeRealmDescriptor> realms)
    {
        foreach (var realm in realms)
        {
            _byPrefix[realm.Prefix] = realm;
        }
    }

    /// <summary>The declaration of <paramref name="realm"/>, or null when no module declares it.</summary>
    public RealtimeRealmDescriptor? Find(string realm) => _byPrefix.GetValueOrDefault(realm);
}
