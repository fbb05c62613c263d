using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms.Providers;

/// <summary>The platform's own gateway kinds: sms.ir and the generic HTTP gateway.</summary>
internal sealed class PlatformSmsProviderRegistrar(SmsIrProvider smsIr, HttpSmsProvider http) : ISmsProviderRegistrar
{
    public IEnumerable<ISmsProvider> GetProviders()
    {
        yield return smsIr;
        yield return http;
    }
}
