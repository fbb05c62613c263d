namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>Public endpoint paths for anonymous form submission.</summary>
public static class FormRoutes
{
    /// <summary>Anonymous submission endpoint.</summary>
    public const string Submit = "/forms/submit";

    /// <summary>Anonymous upload endpoint.</summary>
    public const string Upload = "/forms/upload";

    /// <summary>Cascading city lookup endpoint.</summary>
    public const string Cities = "/forms/regions/cities";

    /// <summary>Largest request the anonymous forms endpoints accept (28 MiB of files plus form fields).</summary>
    public const long MaxUploadRequestBytes = 29360128L;
}
