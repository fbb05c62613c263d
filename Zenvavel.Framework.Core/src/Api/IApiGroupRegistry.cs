namespace Zenvavel.Framework.Core.Api;

/// <summary>Every registered API group, in order.</summary>
public interface IApiGroupRegistry
{
    IReadOnlyList<ApiGroupDescriptor> All { get; }
}
