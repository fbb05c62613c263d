namespace Zenvavel.Framework.Web.Composition;

/// <summary>The builder <c>AddZenvavel</c> hands to features, plugins and themes.</summary>
internal sealed class ZenvavelBuilder(IServiceCollection services, IConfiguration configuration, IWebHostEnvironment environment)
    : IZenvavelBuilder
{
    public IServiceCollection Services { get; } = services;

    public IConfiguration Configuration { get; } = configuration;

    public IWebHostEnvironment Environment { get; } = environment;
}
