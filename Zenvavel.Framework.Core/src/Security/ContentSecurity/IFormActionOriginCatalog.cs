namespace Zenvavel.Framework.Core.Security.ContentSecurity;

/// <summary>The normalized, de-duplicated form-action origins every provider declares.</summary>
public interface IFormActionOriginCatalog
{
    IReadOnlyList<string> Origins { get; }
}
