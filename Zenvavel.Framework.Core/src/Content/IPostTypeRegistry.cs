namespace Zenvavel.Framework.Core.Content;

/// <summary>The registered post types, in order, looked up by system name ignoring case.</summary>
public interface IPostTypeRegistry
{
    IReadOnlyCollection<PostTypeDescriptor> All { get; }

    PostTypeDescriptor? Find(string systemName);
}
