namespace Zenvavel.Framework.Core.Providers;

/// <summary>The registered providers of one kind <typeparamref name="TProvider"/>, one registry per kind.</summary>
public interface IProviderRegistry<TProvider>
{
}
