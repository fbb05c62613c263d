namespace Zenvavel.Framework.Core.Api;

/// <summary>Every registered settings section.</summary>
public interface IApiSettingsSectionRegistry
{
    /// <summary>The descriptors of every section, in order.</summary>
    IReadOnlyList<ApiSettingsSectionDescriptor> All { get; }

    /// <summary>The section with <paramref name="key"/>, or null.</summary>
    IApiSettingsSection? Find(string key);
}
