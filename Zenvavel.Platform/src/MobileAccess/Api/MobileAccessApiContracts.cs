/*
 * Declares immutable records with value equality that bundle screen, collection, upload,
 * message-thread and record data, pairing schema types from the imported mobile namespace with
 * plain values.
 */
using Zenvavel.Framework.Core.Mobile;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

/// <summary>
/// Unlike the list item below, the detail carries the collection schema and action views but no
/// section or menu order.
/// </summary>
public sealed record MobileScreenDetail(
    string Key,
    string Title,
    string Description,
    string Icon,
    bool CanWrite,
    IReadOnlyList<string> Kinds,
    MobileCollectionSchema Collection,
    IReadOnlyList<MobileScreenActionView> Actions);

/// <summary>
/// Items are untyped rows keyed by string, returned together with their facets.
/// </summary>
public sealed record MobileCollectionResult(
    IReadOnlyList<IReadOnlyDictionary<string, object>> Items,
    IReadOnlyList<MobileFacet> Facets);

/// <summary>
/// TotalBytes is a long, so sizes past the int range fit; no range is checked here.
/// </summary>
public sealed record MobileUploadStartRequest(
    string FileName,
    long TotalBytes,
    string ContentType);

public sealed record MobileThreadResult(
    MobileThreadSchema Schema,
    IReadOnlyList<MobileThreadMessage> Messages,
    bool HasMore,
    int UnreadCount);

/// <summary>
/// Values holds raw objects and Labels holds strings; nothing in this type requires their keys to
/// match.
/// </summary>
public sealed record MobileRecordView(
    string Id,
    string Title,
    string Subtitle,
    bool CanWrite,
    MobileRecordSchema Schema,
    IReadOnlyDictionary<string, object> Values,
    IReadOnlyDictionary<string, string> Labels);

/// <summary>A screen as the app's screen list shows it; Kinds names the kind interfaces it implements.</summary>
public sealed record MobileScreenListItem(
    string Key,
    string Title,
    string Description,
    string Icon,
    MobileScreenSectionView Section,
    int MenuOrder,
    bool CanWrite,
    IReadOnlyList<string> Kinds);
