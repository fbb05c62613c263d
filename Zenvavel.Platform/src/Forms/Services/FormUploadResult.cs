/*
 * Carries an uploaded file's id, file name, length and content type.
 */
namespace Zenvavel.Platform.Features.Forms.Services;

public sealed record FormUploadResult(
    Guid Id,
    string FileName,
    long Length,
    string ContentType);
