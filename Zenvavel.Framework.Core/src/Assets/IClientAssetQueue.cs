/*
 * Page code queues packages by name, and files or inline bodies by id, then reads each position
 * back with Take.
 */
namespace Zenvavel.Framework.Core.Assets;

/// <summary>Per-request queue of the assets a page needs, written out position by position.</summary>
public interface IClientAssetQueue
{
    void Require(params string[] packageNames);

    void AddStyle(
        string id,
        string path,
        ClientAssetPosition position = ClientAssetPosition.Head,
        int order = 0,
        string? media = null,
        bool preload = false);

    /// <summary>
    /// Unlike styles, scripts default to BodyStart and to deferred loading.
    /// </summary>
    void AddScript(
        string id,
        string path,
        ClientAssetPosition position = ClientAssetPosition.BodyStart,
        int order = 0,
        bool defer = true,
        bool isModule = false,
        bool preload = false);

    void AddInlineStyle(string id, string css, ClientAssetPosition position = ClientAssetPosition.Head, int order = 0);

    void AddInlineScript(string id, string javascript, ClientAssetPosition position = ClientAssetPosition.BodyStart, int order = 0);

    /// <summary>
    /// Returns one position's snapshot, which groups package names, file entries and inline
    /// entries.
    /// </summary>
    ClientAssetQueueSnapshot Take(ClientAssetPosition position, bool includeUnflushed = false);
}
