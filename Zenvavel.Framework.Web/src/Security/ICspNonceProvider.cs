/*
 * Contract that exposes a nonce string for Content Security Policy use.
 */
namespace Zenvavel.Framework.Web.Security;

public interface ICspNonceProvider
{
    string Nonce { get; }
}
