namespace Zenvavel.Framework.Core.Forms;

/// <summary>
/// A built-in form a module needs (sign-up, ...), seeded under a fixed id. Its default fields are
/// built from the services of the scope that asks, so they follow the current registrations.
/// </summary>
public sealed record ProvisionedFormDescriptor
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public string? SubmitLabel { get; init; }

    public required Func<IServiceProvider, CancellationToken, Task<IReadOnlyList<FormFieldSpec>>> FieldFactory { get; init; }

    public Task<IReadOnlyList<FormFieldSpec>> BuildFieldsAsync(
        IServiceProvider services,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(services);
        return FieldFactory(services, cancellationToken);
    }
}
