namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>What a contributor puts into a slot: a view component rendered in its place.</summary>
public sealed class SlotContribution
{
    private SlotContribution(string viewComponentName) => ViewComponentName = viewComponentName;

    public string ViewComponentName { get; }

    public static SlotContribution FromViewComponent(string viewComponentName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(viewComponentName);
        return new SlotContribution(viewComponentName.Trim());
    }
}
