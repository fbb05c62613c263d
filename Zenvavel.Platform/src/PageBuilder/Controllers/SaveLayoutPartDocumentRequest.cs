namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>بدنهٔ ذخیرهٔ سند یک قطعهٔ طراحی پوسته.</summary>
public sealed record SaveLayoutPartDocumentRequest(System.Text.Json.JsonElement Document);
