namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Forms for the form widget.</summary>
public interface IWidgetFormProvider
{
    /// <summary>Null for an unknown or disabled form.</summary>
    Task<WidgetFormDefinition?> FindAsync(Guid id, CancellationToken cancellationToken = default);
}
