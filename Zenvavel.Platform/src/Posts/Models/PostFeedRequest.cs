namespace Zenvavel.Platform.Features.Posts.Models;

/// <summary>درخواست فید نوشته‌ها.</summary>
/// <param name="Scope">دستهٔ فیلترکردن.</param>
/// <param name="Value">مقدار فیلتر.</param>
public sealed record PostFeedRequest(PostFeedScope Scope, string? Value = null);
