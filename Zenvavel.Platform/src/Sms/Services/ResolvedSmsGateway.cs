using Zenvavel.Framework.Core.Sms;
using Zenvavel.Platform.Features.Sms.Domain;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// Готовый к вызову SMS-шлюз: модель ядра + клиент провайдера + настройки REST.
/// A ready-to-use SMS gateway: core model + provider client + REST settings.
/// </summary>
public sealed record ResolvedSmsGateway(
    SmsProviderConfig Config,
    ISmsProvider Provider,
    SmsProviderSettings Settings);
