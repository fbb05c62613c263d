using System.Collections.Generic;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Platform.Features.Plugins.Models;

/// <summary>The installed-plugins page state.</summary>
public sealed record PluginsPageViewModel(
    IReadOnlyList<PluginListItem> Installed,
    bool IsRepositoryAvailable,
    ExtensionAccess Access);
