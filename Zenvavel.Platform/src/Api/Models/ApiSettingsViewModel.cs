using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Validation;
using Zenvavel.Framework.Core.Api;

namespace Zenvavel.Platform.Features.Api.Models;

/// <summary>
/// Service and Security bind directly; the two list fields are bound as text and converted on post.
/// </summary>
public sealed class ApiSettingsViewModel
{
    public ApiSettings Service { get; set; } = new();

    public ApiSecuritySettings Security { get; set; } = new();

    [Display(Name = "مبدأهای مجاز (هر خط یک مورد)")]
    public string? AllowedOriginsText { get; set; }

    /// <summary>
    /// One entry per line — address or CIDR block.
    /// </summary>
    [Display(Name = "نشانی‌های مجاز IP یا CIDR (هر خط یک مورد)")]
    public string? AllowedIpAddressesText { get; set; }

    /// <summary>
    /// Display-only values are filled by Populate on every render and never taken from the posted
    /// form or validated.
    /// </summary>
    [BindNever]
    [ValidateNever]
    public ApiSigningKeyStatus SigningKey { get; set; } = null!;

    [BindNever]
    [ValidateNever]
    public IReadOnlyCollection<ApiGroupDescriptor> Groups { get; set; } = Array.Empty<ApiGroupDescriptor>();

    /// <summary>The requesting address, for the operator; never submitted.</summary>
    [BindNever]
    [ValidateNever]
    public string? CurrentIpAddress { get; set; }

    /// <summary>
    /// Splits a multi-line (or comma-separated) field into a list, with
    /// duplicates removed.
    /// </summary>
    public static List<string> SplitLines(string? text)
    {
        // Carriage returns, newlines and commas all separate entries, so "a, b\r\nA" yields ["a",
        // "b"]: entries are trimmed, blanks dropped, and duplicates are compared ignoring case,
        // keeping the first spelling.
        return (text ?? string.Empty)
            .Split(new[] { '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>The inverse of <see cref="SplitLines"/>, for rendering a saved list.</summary>
    public static string JoinLines(IEnumerable<string>? values)
    {
        // Joined with newlines only, so a list saved from comma-separated input comes back one
        // entry per line.
        return string.Join(Environment.NewLine, values ?? Array.Empty<string>());
    }
}
