namespace Zenvavel.Framework.Core.Portability;

public interface IPortableResourceHandler
{
}
