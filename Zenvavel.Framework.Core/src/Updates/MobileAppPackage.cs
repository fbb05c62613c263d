namespace Zenvavel.Framework.Core.Updates;

/// <summary>An open download of a mobile app package; the owner disposes it.</summary>
public sealed record MobileAppPackage(Stream Content, string ContentType, string FileName, long? Length) : IAsyncDisposable, IDisposable
{
    public ValueTask DisposeAsync() => Content.DisposeAsync();

    public void Dispose() => Content.Dispose();
}
