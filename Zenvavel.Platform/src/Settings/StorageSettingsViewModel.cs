using Zenvavel.Framework.Core.Storage;

namespace Zenvavel.Platform.Features.Settings;

public sealed class StorageSettingsViewModel
{
    /// <summary>
    /// فهرست ارائه‌دهنده‌های نصب‌شده (تا ماژول جدید بدون تغییر این
    /// مدل فرم خودش را داشته باشد).
    /// </summary>
    public IReadOnlyList<StorageProviderViewModel> Providers { get; set; } =
        Array.Empty<StorageProviderViewModel>();

    /// <summary>شناسهٔ ارائه‌دهندهٔ فعال که باید روی ذخیره قرار بگیرد.</summary>
    public string ActiveProviderId { get; set; } = "local";

    /// <summary>مقادیر فیلدهای پویا به کلید <c>providerId.field</c>.</summary>
    public Dictionary<string, string?> Values { get; set; } = new();

    /// <summary>
    /// Upload limit in megabytes; the default of 25 means 25 MB.
    /// </summary>
    public int MaxUploadSizeMb { get; set; } = 25;

    /// <summary>
    /// Lifetime of a download link in minutes; 10 by default.
    /// </summary>
    public int DownloadUrlMinutes { get; set; } = 10;

    /// <summary>شناسهٔ ارائه‌دهنده‌ای که آخرین آزمایش روی آن انجام شده.</summary>
    public string? TestedProviderId { get; set; }

    /// <summary>
    /// Null when no test has been run; true or false is the result of the last test on
    /// TestedProviderId.
    /// </summary>
    public bool? TestSucceeded { get; set; }

    public string? TestMessage { get; set; }
}

/// <summary>
/// نمای یک ارائه‌دهنده در فرم: تعریف فیلدها به‌همراه مقدار فعلی هر فیلد.
/// نام فیلد ورودی همیشه <c>Values[providerId.fieldKey]</c> است.
/// </summary>
public sealed class StorageProviderViewModel
{
    public required StorageProviderDescriptor Descriptor { get; init; }

    /// <summary>مقدار فعلی هر فیلد.</summary>
    public IReadOnlyDictionary<string, string?> Values { get; init; } =
        new Dictionary<string, string?>(StringComparer.Ordinal);

    /// <summary>
    /// فیلدهای محرمانه‌ای که مقدار ذخیره‌شده دارند؛ چون مقدار متنی در
    /// فرم پر نمی‌شود، تنها با این فهرست قابل تشخیص‌اند.
    /// </summary>
    public IReadOnlySet<string> StoredSecrets { get; init; } =
        new HashSet<string>(StringComparer.Ordinal);

    public bool IsActive { get; init; }

    public bool IsConfigured { get; init; }

    /// <summary>نام فیلد در فرم: <c>Values[local.basePath]</c>.</summary>
    public string FieldName(string key) =>
        $"Values[{Descriptor.Id}.{key}]";

    /// <summary>
    /// A missing key and a stored null both give null, so this cannot tell an unset field from an
    /// empty one.
    /// </summary>
    public string? Value(string key) =>
        Values.TryGetValue(key, out string? value) ? value : null;

    public bool HasStoredSecret(string key) => StoredSecrets.Contains(key);
}
