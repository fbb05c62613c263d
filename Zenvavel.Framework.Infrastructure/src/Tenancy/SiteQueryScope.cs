using System;
using System.Collections.Generic;
using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Infrastructure.Tenancy;

/// <summary>
/// The stack-backed write namespace: <see cref="WriteTo"/> pushes a target and hands back a token that
/// pops it again, so a nested scope restores the outer target when it ends.
/// </summary>
internal sealed class SiteQueryScope : ISiteQueryScope
{
    private readonly Stack<int> _targets = new();

    /// <summary>
    /// Null while no scope is open, so SiteDataScope.WriteSiteId falls back to the current site.
    /// </summary>
    public int? WriteSiteId => _targets.Count > 0 ? _targets.Peek() : null;

    public IDisposable WriteTo(int siteId)
    {
        // Zero is allowed, which is the row id a shared pool uses.
        ArgumentOutOfRangeException.ThrowIfNegative(siteId);

        _targets.Push(siteId);
        return new Release(_targets);
    }

    private sealed class Release : IDisposable
    {
        private readonly Stack<int> _targets;
        private bool _released;

        public Release(Stack<int> targets) => _targets = targets;

        public void Dispose()
        {
            // A second Dispose of an already-released token is a silent no-op.
            if (!_released)
            {
                _released = true;
                // Pops whatever is on top, so tokens must be disposed innermost first for the
                // outer target to come back.
                _targets.Pop();
            }
        }
    }
}
