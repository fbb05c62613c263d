namespace Zenvavel.Framework.Core.Seo;

/// <summary>Adds groups or sitemap URLs to robots.txt.</summary>
public interface IRobotsContributor
{
    Task ContributeAsync(RobotsContribution contribution, CancellationToken cancellationToken = default);
}
