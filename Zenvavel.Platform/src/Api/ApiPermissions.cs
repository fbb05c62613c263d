namespace Zenvavel.Platform.Features.Api;

/// <summary>Permission keys contributed by the Api feature folder.</summary>
/// <remarks>Owns the lifecycle of API tokens, webhooks, and OpenAPI documentation access. Field restrictions and IP allowlists live with their consumers.</remarks>
public static class ApiPermissions
{
    /// <summary>Permission category for Api.</summary>
    public const string Category = "API و سرویس‌ها";

    /// <summary>Grants administrative access to the Api aggregate.</summary>
    public const string Manage = "admin.api.manage";
}
