namespace Zenvavel.Platform.Features.Forms.Services;

/// <summary>
/// The outcome of binding a submitted form against its schema.
/// </summary>
/// <param name="Values">The normalized value for every field that is on the page; hidden conditional fields are absent.</param>
/// <param name="Errors">Validation errors keyed by field name; empty when the submission is valid.</param>
/// <param name="Hidden">Fields that were not on the page because a conditional rule hid them, so their empty value is expected.</param>
public sealed record FormBindResult(
    IReadOnlyDictionary<string, string> Values,
    IReadOnlyDictionary<string, string> Errors,
    IReadOnlySet<string> Hidden)
{
    /// <summary>
    /// Valid means no errors; fields hidden by conditional rules never contribute any.
    /// </summary>
    public bool IsValid => Errors.Count == 0;
}
