namespace Zenvavel.Framework.Core.Content;

/// <summary>Contributes post types to the registry.</summary>
public interface IPostTypeProvider
{
    IEnumerable<PostTypeDescriptor> GetPostTypes();
}
