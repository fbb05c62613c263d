/*
 * Keeps the site's ExtensionGrant records, looked up by kind and package id; Accept takes a signed
 * document with its signature and an optional nonce to match.
 */
using Zenvavel.Framework.Core.Common;
using Zenvavel.Framework.Core.Extensions;

namespace Zenvavel.Framework.Core.Updates;

public interface ISiteExtensionGrantStore
{
    IReadOnlyList<ExtensionGrant> All { get; }

    ExtensionGrant? Find(ExtensionKind kind, string packageId);

    /// <summary>Verifies and stores a signed grant document.</summary>
    Result Accept(string document, string signature, string? expectedValidationNonce = null);

    void Remove(ExtensionKind kind, string packageId);
}
