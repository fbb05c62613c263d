/*
 * Carries the outcome of a module folder's seal check. Invalid builds a failed result with no
 * signer fingerprint, and its distribution defaults to Official.
 */
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Web.Modules;

/// <summary>What checking a module folder's seal found.</summary>
internal sealed record ModuleSealResult(bool IsValid, string? Error, ModuleDistribution Distribution, string? SignerFingerprint)
{
    public static ModuleSealResult Invalid(string error, ModuleDistribution distribution = ModuleDistribution.Official) =>
        new(false, error, distribution, null);
}
