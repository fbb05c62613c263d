namespace Zenvavel.Framework.Core.Configuration;

/// <summary>Writes configuration values where the running configuration picks them up.</summary>
public interface IWritableConfigStore
{
    /// <summary>The file the values are written to.</summary>
    string FilePath { get; }

    /// <summary>Sets each key (colon-separated path) to its value; a null value removes the key.</summary>
    Task SetAsync(IReadOnlyDictionary<string, string?> values, CancellationToken cancellationToken = default);
}
