namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The ambient site of the current asynchronous flow, if one has been entered.</summary>
public interface ISiteContextAccessor
{
    ISiteContext? Current { get; }
}
