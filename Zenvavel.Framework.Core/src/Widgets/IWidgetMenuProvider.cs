namespace Zenvavel.Framework.Core.Widgets;

/// <summary>Menus for the menu widget and the builder's menu picker.</summary>
public interface IWidgetMenuProvider
{
    Task<IReadOnlyList<WidgetMenuItem>> GetByIdAsync(Guid id, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetMenuItem>> GetBySystemNameAsync(string systemName, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<WidgetMenuSummary>> ListAsync(CancellationToken cancellationToken = default);
}
