using Microsoft.Extensions.Time.Testing;
using Zenvavel.Framework.Infrastructure.Guides;

namespace Zenvavel.Tests.Infrastructure;

public class GuideOutageTrackerTests
{
    [Fact]
    public void A_failed_origin_cools_down_for_its_window_and_success_clears_it()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.Parse("2026-01-01T00:00:00Z"));
        var tracker = new GuideOutageTracker(clock);

        tracker.RecordFailure("guides");
        Assert.True(tracker.IsCoolingDown("guides"));
        // Origin names are case-sensitive: another casing has no failure recorded.
        Assert.False(tracker.IsCoolingDown("GUIDES"));

        // 46 seconds outlasts the cooldown window.
        clock.Advance(TimeSpan.FromSeconds(46));
        Assert.False(tracker.IsCoolingDown("guides"));

        tracker.RecordFailure("guides");
        // One success clears a cooldown at once.
        tracker.RecordSuccess("guides");
        Assert.False(tracker.IsCoolingDown("guides"));
    }
}
