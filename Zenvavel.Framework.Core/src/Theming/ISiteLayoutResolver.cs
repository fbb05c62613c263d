namespace Zenvavel.Framework.Core.Theming;

/// <summary>Decides what the current request's header or footer slot renders.</summary>
public interface ISiteLayoutResolver
{
    ValueTask<SiteLayoutResolution> ResolveAsync(SiteLayoutPartKind kind, CancellationToken cancellationToken = default);
}
