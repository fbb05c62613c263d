namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>The render a slot contribution is asked for.</summary>
public sealed class SlotRenderContext
{
}
