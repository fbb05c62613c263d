namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>A mutable value passed through every registered <see cref="IFilterHandler{TFilter}"/>.</summary>
public interface IFilter
{
    EventFailureMode FailureMode { get; }
}
