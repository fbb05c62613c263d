/*
 * Checks a package file against an expected SHA-256 and a base64 signature.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Updates;

public interface IUpdatePackageVerifier
{
    Result Verify(string packagePath, string expectedSha256, string signatureBase64);
}
