/*
 * Collects the client assets a request asks for, so that later render points can emit them in
 * order. Package names are kept in a list without duplicates, while file and inline entries are
 * stored with an insertion sequence and a Taken flag. Take builds a snapshot for one position and
 * marks the drained entries, so a later Take never returns them again. With includeUnflushed, Take
 * drains every remaining entry regardless of position. The class uses plain lists and sets with no
 * locking.
 */
using Zenvavel.Framework.Core.Assets;

namespace Zenvavel.Framework.Web.Assets;

internal sealed class ClientAssetQueue : IClientAssetQueue
{
    private readonly List<string> _packages = [];
    /// <summary>
    /// A case-insensitive name set that guards _packages, so the list keeps the first spelling of
    /// each name and the order of the requests.
    /// </summary>
    private readonly HashSet<string> _packageNames = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Queued<ClientAssetFileEntry>> _files = [];
    private readonly List<Queued<ClientAssetInlineEntry>> _inline = [];
    /// <summary>
    /// Ids are de-duplicated per kind because the key is the kind plus the id. A stylesheet and a
    /// script may therefore share an id, while ids that differ only in case count as the same.
    /// </summary>
    private readonly HashSet<string> _ids = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single counter shared by file and inline entries; it breaks ties when two entries have the
    /// same order.
    /// </summary>
    private int _sequence;

    public void Require(params string[] packageNames)
    {
        if (packageNames is null)
        {
            return;
        }

        foreach (var packageName in packageNames)
        {
            if (string.IsNullOrWhiteSpace(packageName))
            {
                continue;
            }

            // Names are trimmed before the check, so ' core' and 'core' are counted once.
            if (_packageNames.Add(packageName.Trim()))
            {
                _packages.Add(packageName.Trim());
            }
        }
    }

    public void AddStyle(
        string id,
        string path,
        ClientAssetPosition position = ClientAssetPosition.Head,
        int order = 0,
        string? media = null,
        bool preload = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // A repeated id is ignored silently, so the path, position and order from the first
        // registration are kept.
        if (!_ids.Add(Key(ClientAssetKind.Stylesheet, id)))
        {
            return;
        }

        _files.Add(new(new()
        {
            Id = id,
            Path = path,
            Kind = ClientAssetKind.Stylesheet,
            Position = position,
            Order = order,
            Media = media,
            Preload = preload
        }, _sequence++));
    }

    public void AddScript(
        string id,
        string path,
        ClientAssetPosition position = ClientAssetPosition.BodyStart,
        int order = 0,
        bool defer = true,
        bool isModule = false,
        bool preload = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        if (!_ids.Add(Key(ClientAssetKind.Javascript, id)))
        {
            return;
        }

        _files.Add(new(new()
        {
            Id = id,
            Path = path,
            Kind = ClientAssetKind.Javascript,
            Position = position,
            Order = order,
            Defer = defer,
            IsModule = isModule,
            Preload = preload
        }, _sequence++));
    }

    public void AddInlineStyle(string id, string css, ClientAssetPosition position = ClientAssetPosition.Head, int order = 0)
        => this.AddInline(id, css, ClientAssetKind.Stylesheet, position, order);

    public void AddInlineScript(string id, string javascript, ClientAssetPosition position = ClientAssetPosition.BodyStart, int order = 0)
        => this.AddInline(id, javascript, ClientAssetKind.Javascript, position, order);

    public ClientAssetQueueSnapshot Take(ClientAssetPosition position, bool includeUnflushed = false) => new()
    {
        Packages = [.. _packages],
        Files = Drain(_files, entry => entry.Position, entry => entry.Order, position, includeUnflushed),
        Inline = Drain(_inline, entry => entry.Position, entry => entry.Order, position, includeUnflushed)
    };

    private void AddInline(string id, string content, ClientAssetKind kind, ClientAssetPosition position, int order)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        // Content may be empty but not null; only the id must contain text.
        ArgumentNullException.ThrowIfNull(content);

        if (!_ids.Add(Key(kind, id)))
        {
            return;
        }

        _inline.Add(new(new()
        {
            Id = id,
            Content = content,
            Kind = kind,
            Position = position,
            Order = order
        }, _sequence++));
    }

    private static string Key(ClientAssetKind kind, string id) => $"{kind}:{id}";

    private static IReadOnlyList<TEntry> Drain<TEntry>(
        List<Queued<TEntry>> source,
        Func<TEntry, ClientAssetPosition> positionOf,
        Func<TEntry, int> orderOf,
        ClientAssetPosition position,
        bool includeUnflushed) where TEntry : class
    {
        List<Queued<TEntry>>? drained = null;

        foreach (var queued in source)
        {
            if (queued.Taken)
            {
                continue;
            }

            if (!includeUnflushed && positionOf(queued.Entry) != position)
            {
                continue;
            }

            (drained ??= []).Add(queued);
        }

        if (drained is null)
        {
            return [];
        }

        // Entries are marked as taken only after the scan. They are then sorted by order, and
        // equal orders are sorted by the sequence in which they were added. Example: entries added
        // as A (order 0), B (order -1) and C (order 0) come out as B, A, C.
        foreach (var queued in drained)
        {
            queued.Taken = true;
        }

        return [.. drained
            .OrderBy(queued => orderOf(queued.Entry))
            .ThenBy(queued => queued.Sequence)
            .Select(queued => queued.Entry)];
    }

    private sealed class Queued<TEntry>(TEntry entry, int sequence)
    {
        public TEntry Entry { get; } = entry;

        public int Sequence { get; } = sequence;

        public bool Taken { get; set; }
    }
}
