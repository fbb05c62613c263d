/*
 * Holds the global settings for external sign-in: a list of per-scheme provider credentials, plus
 * options for email domains, account linking, registration and the default role. FindProvider
 * looks up an entry by exact scheme, and GetOrAddProvider builds on it to return either that entry
 * or a new one appended to Providers, so edits land in the stored list. ParseAllowedEmailDomains
 * turns the free-text domain field into a normalized list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Identity;

/// <summary>
/// Stored system-wide under "platform.auth.external".
/// </summary>
public sealed class ExternalAuthSettings : ISettings
{
    public static string SettingsKey => "platform.auth.external";

    public static SettingsScope Scope => SettingsScope.Global;

    /// <summary>
    /// FindProvider returns the first entry whose Scheme matches, so list order decides which entry
    /// wins if two share a scheme.
    /// </summary>
    public List<ExternalProviderCredentials> Providers { get; set; } = [];

    [Display(Name = "دامنه‌های ایمیل مجاز")]
    [StringLength(1024)]
    public string? AllowedEmailDomains { get; set; }

    [Display(Name = "اتصال خودکار به حساب موجود در صورت تأیید ایمیل")]
    public bool LinkByVerifiedEmail { get; set; } = true;

    [Display(Name = "اجازهٔ ثبت‌نام حساب جدید با درگاه‌های خارجی")]
    public bool AllowExternalRegistration { get; set; } = true;

    [Display(Name = "نقش پیش‌فرض کاربران تازه‌ثبت‌نام‌شده")]
    [StringLength(256)]
    public string NewMemberRoleName { get; set; } = "Member";

    [Display(Name = "نمایش یادآور تکمیل پروفایل در پنل کاربری")]
    public bool ShowProfileCompletionBanner { get; set; } = true;

    /// <summary>
    /// Scheme matching is ordinal and case-sensitive; an empty scheme returns null rather than
    /// matching an entry with an empty Scheme.
    /// </summary>
    public ExternalProviderCredentials? FindProvider(string scheme)
        => string.IsNullOrEmpty(scheme)
            ? null
            : Providers.Find(entry => string.Equals(entry.Scheme, scheme, StringComparison.Ordinal));

    /// <summary>
    /// Adds at most one entry per scheme, so repeated calls return the same instance and edits
    /// apply to the stored list.
    /// </summary>
    public ExternalProviderCredentials GetOrAddProvider(string scheme)
    {
        // Rejects whitespace-only schemes, which FindProvider alone would look up rather than
        // reject.
        ArgumentException.ThrowIfNullOrWhiteSpace(scheme);
        var existing = FindProvider(scheme);
        if (existing is not null)
        {
            return existing;
        }

        var fresh = new ExternalProviderCredentials { Scheme = scheme };
        Providers.Add(fresh);
        return fresh;
    }

    public IReadOnlyList<string> ParseAllowedEmailDomains()
    {
        if (string.IsNullOrWhiteSpace(AllowedEmailDomains))
        {
            return [];
        }

        // Example: "@Example.com; foo.org, example.com" is split on any of the separators,
        // trimmed, stripped of its leading @ and lowercased, giving example.com and foo.org;
        // Distinct keeps the first-seen order.
        return AllowedEmailDomains
            .Split([',', ';', ' ', '\n', '\r', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(domain => domain.TrimStart('@').ToLowerInvariant())
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }
}

public sealed class ExternalProviderCredentials
{
    [StringLength(64)]
    public string Scheme { get; set; } = string.Empty;

    [StringLength(512)]
    public string? ClientId { get; set; }

    [StringLength(4096)]
    public string? ProtectedClientSecret { get; set; }

    /// <summary>
    /// Defaults to false, so an entry created by GetOrAddProvider stays off until it is set.
    /// </summary>
    public bool Enabled { get; set; }
}
