/*
 * Holds a media file's inspected content type, length, and optional width and height.
 */
namespace Zenvavel.Platform.Features.Media.Services;

public sealed record MediaFileInspection(
    string ContentType,
    long Length,
    int? Width,
    int? Height);
