/*
 * Declares a check of one package version, optionally by its archive SHA-256, together with a
 * bypass flag.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Core.Updates;

public interface IExtensionRegistryVerifier
{
    bool IsBypassed { get; }

    Task<Result<ExtensionRegistration>> VerifyAsync(ExtensionKind kind, string packageId, string version, string? archiveSha256, CancellationToken cancellationToken = default);
}
