/*
 * Carries the schedule form together with the segment and table options the edit page can offer.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Backups;

namespace Zenvavel.Platform.Features.Backups.Models;

public sealed record BackupScheduleEditViewModel
{
    public required BackupScheduleForm Form { get; init; }

    public IReadOnlyList<BackupSegmentOption> Segments { get; init; } = [];

    public IReadOnlyList<BackupSelectableItem> Tables { get; init; } = [];

    /// <summary>Whether a passphrase is already stored for an existing schedule.</summary>
    public bool HasStoredPassphrase { get; init; }

    /// <summary>
    /// A form with no Id has not been saved yet.
    /// </summary>
    public bool IsNew => !Form.Id.HasValue;
}
