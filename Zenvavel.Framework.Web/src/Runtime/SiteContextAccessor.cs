using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
///     <see cref="ISiteContextAccessor"/> over a frame stack: entering a site pushes a frame and ending that frame
///     restores the enclosing one.
/// </summary>
/// <remarks>
///     <para>The frame chain lives in an <see cref="AsyncLocal{T}"/>, so each asynchronous flow sees its own
///     chain. Ended frames are skipped when the current site is read and when a new frame is pushed.</para>
/// </remarks>
internal sealed class SiteContextAccessor : ISiteContextAccessor
{
    /// <summary>
    /// Static, so every accessor instance shares one chain per asynchronous flow.
    /// </summary>
    private static readonly AsyncLocal<Frame?> Holder = new();

    public ISiteContext? Current
    {
        get
        {
            var frame = Holder.Value;
            // Frames ended in a nested flow are skipped here, since an AsyncLocal change in a
            // child flow does not reach the parent.
            while (frame is { IsEnded: true })
            {
                frame = frame.Outer;
            }

            return frame?.Site;
        }
    }

    /// <summary>
    ///     Pushes <paramref name="site"/> as the ambient context and returns the frame that ends the scope. The
    ///     accessor does not end it: the caller owns that, because at least one consumer (the site scope) keeps the
    ///     frame in a field rather than holding it in a local.
    /// </summary>
    internal static Frame Enter(ISiteContext site)
    {
        ArgumentNullException.ThrowIfNull(site);

        // Collapse any outer scope that already ended and leaked a frame, so a stray never shadows this one.
        var outer = Holder.Value;
        while (outer is { IsEnded: true })
        {
            outer = outer.Outer;
        }

        var frame = new Frame(site, outer);
        // The new value flows to child asynchronous work but never back to the caller's caller.
        Holder.Value = frame;
        return frame;
    }

    internal sealed class Frame
    {
        /// <summary>
        /// Volatile, because End may run on a different thread from the readers.
        /// </summary>
        private volatile bool _ended;

        public Frame(ISiteContext site, Frame? outer)
        {
            Site = site;
            Outer = outer;
        }

        public ISiteContext Site { get; }
        public Frame? Outer { get; }
        public bool IsEnded => _ended;
        public void End() => _ended = true;
    }
}
