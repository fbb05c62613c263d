using Zenvavel.Framework.Core.Messaging;

namespace Zenvavel.Platform.Features.Sms.Services;

/// <summary>
/// Takes the older <see cref="ISmsSender"/> seam once the SMS module has a database, in place of the
/// logging default; sending itself goes through the SMS service.
/// </summary>
internal sealed class LegacySmsSenderAdapter : ISmsSender;
