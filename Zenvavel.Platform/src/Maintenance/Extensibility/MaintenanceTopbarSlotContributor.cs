using System.Threading;
using System.Threading.Tasks;
using Zenvavel.Framework.Core.Extensibility;

namespace Zenvavel.Platform.Features.Maintenance.Extensibility
{
    // Puts the maintenance status view component at the end of the admin top bar.
    internal sealed class MaintenanceTopbarSlotContributor : ISlotContributor
    {
        /// <summary>
        /// The order of -500 and the slot name decide where the indicator sits among the other
        /// top-bar items.
        /// </summary>
        public string Slot => "admin.topbar.end";
        public int Order => -500;
        /// <summary>
        /// Only users holding the maintenance-manage permission see the indicator.
        /// </summary>
        public string RequiredPermission => "admin.maintenance.manage";
        /// <summary>
        /// Returns a completed ValueTask, since the contribution needs no awaiting.
        /// </summary>
        public ValueTask<SlotContribution> GetAsync(SlotRenderContext context,
            CancellationToken cancellationToken = default)
            => new(SlotContribution.FromViewComponent("MaintenanceStatus"));
    }
}
