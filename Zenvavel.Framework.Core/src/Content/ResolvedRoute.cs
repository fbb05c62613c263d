namespace Zenvavel.Framework.Core.Content;

/// <summary>The content item an active public path points at.</summary>
public sealed record ResolvedRoute(string EntityType, Guid EntityId);
