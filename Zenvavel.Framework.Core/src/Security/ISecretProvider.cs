namespace Zenvavel.Framework.Core.Security;

/// <summary>Reads secrets kept outside the database.</summary>
public interface ISecretProvider
{
    /// <summary>The secret, or null when it is not set.</summary>
    string? GetSecret(string key);

    /// <summary>The secret; throws when it is not set.</summary>
    string GetRequiredSecret(string key);
}
