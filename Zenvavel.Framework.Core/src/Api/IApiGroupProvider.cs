/*
 * Yields API group descriptors, each naming one Swagger document by its system name.
 */
namespace Zenvavel.Framework.Core.Api;

/// <summary>Contributes API groups.</summary>
public interface IApiGroupProvider
{
    IEnumerable<ApiGroupDescriptor> GetGroups();
}
