namespace Zenvavel.Framework.Core.Extensibility;

/// <summary>Puts content into a named UI slot. Contributors are singletons.</summary>
public interface ISlotContributor
{
    string Slot { get; }

    int Order { get; }

    /// <summary>Null shows the contribution to everyone.</summary>
    string? RequiredPermission { get; }

    ValueTask<SlotContribution> GetAsync(SlotRenderContext context, CancellationToken cancellationToken = default);
}
