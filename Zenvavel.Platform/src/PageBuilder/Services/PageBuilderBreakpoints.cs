/*
 * Holds tablet and mobile pixel breakpoints and derives clamped values, replacing non-positive
 * widths with defaults.
 */
using Microsoft.AspNetCore.Html;
using System;

namespace Zenvavel.Platform.Features.PageBuilder.Services
{
    public readonly record struct PageBuilderBreakpoints(int TabletPx, int MobilePx)
    {
        public static PageBuilderBreakpoints Default { get; } = new(1024, 767);
        /// <summary>
        /// Example: 0 becomes 1024; 2000 clamps to 1600.
        /// </summary>
        public int SafeTablet => Math.Clamp(TabletPx <= 0 ? 1024 : TabletPx, 600, 1600);
        public int SafeMobile => Math.Clamp(MobilePx <= 0 ? 767 : MobilePx, 320, 900);
    }
}
