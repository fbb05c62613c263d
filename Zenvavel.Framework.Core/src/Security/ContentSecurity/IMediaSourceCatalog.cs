namespace Zenvavel.Framework.Core.Security.ContentSecurity;

/// <summary>The normalized, de-duplicated origins every provider declares.</summary>
public interface IMediaSourceCatalog
{
    IReadOnlyList<string> MediaOrigins { get; }

    IReadOnlyList<string> FrameOrigins { get; }

    IReadOnlyList<string> ConnectOrigins { get; }
}
