namespace Zenvavel.Platform.Features.Pages.Domain;

/// <summary>Publication state of a page.</summary>
public enum PageStatus
{
    /// <summary>Visible only to its author and to administrators.</summary>
    Draft = 0,

    /// <summary>Visible to anonymous visitors once its visibility rule is met.</summary>
    Published = 1,

    /// <summary>Held awaiting an administrator's decision.</summary>
    PendingReview = 2,

    /// <summary>Leaves automatically once its scheduled publish time has passed.</summary>
    Scheduled = 3,
}
