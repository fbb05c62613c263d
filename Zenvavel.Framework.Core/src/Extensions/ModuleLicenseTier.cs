namespace Zenvavel.Framework.Core.Extensions;

/// <summary>Whether a module needs a signed licence grant before it may run.</summary>
public enum ModuleLicenseTier
{
    Free,
    LicenseRequired,
}

public static class ModuleLicenseTiers
{
    /// <summary>True for the manifest values <c>free</c> and <c>pro</c>.</summary>
    public static bool IsKnown(string? value) =>
        string.Equals(value?.Trim(), "free", StringComparison.OrdinalIgnoreCase)
        || string.Equals(value?.Trim(), "pro", StringComparison.OrdinalIgnoreCase);

    /// <summary>Blank or <c>free</c> is Free; any other value needs a licence.</summary>
    public static ModuleLicenseTier Parse(string? value) =>
        string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "free", StringComparison.OrdinalIgnoreCase)
            ? ModuleLicenseTier.Free
            : ModuleLicenseTier.LicenseRequired;

    /// <summary>
    /// The names other parts use for the same two tiers: a module is free (Standard) or needs a licence
    /// (Paid, Pro: one tier, as the manifest's <c>pro</c> is the only non-free value).
    /// </summary>
    extension(ModuleLicenseTier)
    {
        public static ModuleLicenseTier Standard => ModuleLicenseTier.Free;

        public static ModuleLicenseTier Paid => ModuleLicenseTier.LicenseRequired;

        public static ModuleLicenseTier Pro => ModuleLicenseTier.LicenseRequired;
    }
}
