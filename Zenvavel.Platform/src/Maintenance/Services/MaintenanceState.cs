using System;

namespace Zenvavel.Platform.Features.Maintenance.Services
{
    // What the maintenance switch currently says, in terms the admin screen can show.
    public sealed record MaintenanceState(
        string Mode, string ModeLabel,        // the mode's name, and its Persian label
        bool IsHoldingNow,                    // whether the maintenance policy holds the site right now
        DateTime? StartsAtUtc, DateTime? EndsAtUtc,
        int RetryAfterSeconds,
        bool CanSwitchOn,                     // whether turning maintenance on would leave a way back in
        string Blocked,                       // the human reason, when it wouldn't
        string LastChangedBy, DateTime? LastChangedAtUtc);
}
