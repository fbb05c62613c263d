/*
 * Returns an ExtensionGrantState verdict for a package from its tier and distribution.
 */
namespace Zenvavel.Framework.Core.Extensions;

public interface IExtensionLicenseGate
{
    ExtensionGrantState Evaluate(ExtensionKind kind, string packageId, ModuleLicenseTier tier, ModuleDistribution distribution);
}
