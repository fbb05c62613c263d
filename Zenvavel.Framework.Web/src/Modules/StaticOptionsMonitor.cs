using Microsoft.Extensions.Options;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>Options read once from configuration, for the services the module loaders build before the container exists.</summary>
internal sealed class StaticOptionsMonitor<TOptions>(TOptions value) : IOptionsMonitor<TOptions>
{
    public TOptions CurrentValue => value;

    public TOptions Get(string? name) => value;

    public IDisposable? OnChange(Action<TOptions, string?> listener) => null;
}
