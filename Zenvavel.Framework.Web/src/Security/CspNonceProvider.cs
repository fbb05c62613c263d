/*
 * Generates one base64 nonce from 16 random bytes per instance, fixed for that instance's
 * lifetime.
 */
using System.Security.Cryptography;

namespace Zenvavel.Framework.Web.Security;

internal sealed class CspNonceProvider : ICspNonceProvider
{
    public string Nonce { get; } = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
}
