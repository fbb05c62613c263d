/*
 * Immutable result pairing a read-only list of notification source views with a revision string.
 */
using System.Collections.Generic;
using Zenvavel.Platform.Features.MobileAccess;

namespace Zenvavel.Platform.Features.MobileAccess.Api;

public sealed record MobileNotificationsResult(
    IReadOnlyList<MobileNotificationSourceView> Sources,
    string Revision);
