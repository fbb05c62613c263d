namespace Zenvavel.Framework.Core.Mobile;

/// <summary>The window a dashboard is read over: 1 to 1440 minutes, sampled at 2 to 720 points.</summary>
public sealed record MobileDashboardQuery(int Minutes, int MaxPoints, bool IncludeHistory)
{
    public const int MaxMinutes = 1440;

    public const int MinPoints = 2;

    public const int MaxPointsLimit = 720;

    public bool IsValid =>
        Minutes is >= 1 and <= MaxMinutes &&
        MaxPoints is >= MinPoints and <= MaxPointsLimit;
}
