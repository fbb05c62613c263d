namespace Zenvavel.Framework.Core.Security.ContentSecurity;

/// <summary>Declares outside media, frame and connection origins.</summary>
public interface IMediaSourceProvider
{
    IEnumerable<MediaSourceDescriptor> GetMediaSources();
}
