namespace Zenvavel.Platform.Features.PageBuilder.Controllers;

/// <summary>
/// بدنهٔ درخواست ذخیرهٔ سند صفحه. خودِ سند به عنوان <c>JsonElement</c> دریافت می‌شود.
/// </summary>
/// <param name="Document">سند صفحه، به صورت شیء JSON.</param>
public sealed record SaveDocumentRequest(Guid TranslationId, System.Text.Json.JsonElement Document);
