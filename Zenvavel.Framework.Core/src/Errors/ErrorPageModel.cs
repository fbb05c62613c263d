namespace Zenvavel.Framework.Core.Errors;

/// <summary>What an error page shows.</summary>
public sealed class ErrorPageModel
{
    public int StatusCode { get; init; }

    public bool IsServerError => StatusCode >= 500;

    public string Title { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    public string? Hint { get; init; }

    public string? RequestPath { get; init; }

    /// <summary>An id the visitor can quote to support.</summary>
    public string? Reference { get; init; }

    public string? SupportMessage { get; init; }

    public string? SupportUrl { get; init; }

    public string? PanelName { get; init; }

    public string HomeUrl { get; init; } = "/";

    public string? HomeLabel { get; init; }

    /// <summary>Whether the exception details below are shown to this visitor.</summary>
    public bool ShowDetails { get; init; }

    public string? ExceptionType { get; init; }

    public string? ExceptionMessage { get; init; }

    public string? ExceptionDetail { get; init; }
}
