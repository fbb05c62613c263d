/*
 * Records for a settings section's listing entry and for its current values paired with their
 * schema.
 */
using Zenvavel.Framework.Core.Settings;

namespace Zenvavel.Platform.Features.Api.Api;

public sealed record ApiSettingsSectionModel(string Key, string Title, string Description, bool CanWrite);

public sealed record ApiSettingsValuesModel(
    string Key,
    string Title,
    object Values,
    SettingsSchema Schema);
