using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
///     Holds one site frame at a time and ends it on disposal.
/// </summary>
internal sealed class SiteScopeFrame : IDisposable
{
    private SiteContextAccessor.Frame? _frame;

    /// <summary>
    ///     Takes ownership of <paramref name="frame"/>, ending any frame already tracked, so a scope switched to
    ///     another site mid-scope leaks none.
    /// </summary>
    public void Track(SiteContextAccessor.Frame frame)
    {
        // Ending the earlier frame lets readers fall back past it even though it stays in the
        // chain.
        _frame?.End();
        _frame = frame;
    }

    public void Dispose() => _frame?.End();
}
