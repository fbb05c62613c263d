/*
 * Holds a posted builder document as an unparsed JsonElement.
 */
using System.Text.Json;

namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

public sealed record SaveSurfaceDocumentRequest(JsonElement Document);
