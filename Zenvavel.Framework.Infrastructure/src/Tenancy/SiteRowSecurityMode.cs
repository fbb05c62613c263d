using System;
using System.Threading;

namespace Zenvavel.Framework.Infrastructure.Tenancy;

/// <summary>
/// Process-wide switch for the site row-security floor, plus an exemption that holds for the current
/// async flow.
/// </summary>
/// <remarks>
/// An async scope (<see cref="Exempt"/>) governs its continuations across awaits; the flag itself is
/// volatile so toggling it stays visible across threads outside any scope.
/// </remarks>
public sealed class SiteRowSecurityMode
{
    // Scopes may overlap; the exemption holds while any scope is live.
    private static readonly AsyncLocal<int> ExemptDepth = new();

    /// <summary>
    /// The switch is per instance, while the exemption is static and follows the async flow.
    /// </summary>
    private volatile bool _enforced;

    /// <summary>Whether the site row-security floor is enforced.</summary>
    public bool Enforced
    {
        get => _enforced;
        set => _enforced = value;
    }

    /// <summary>True inside any <see cref="Exempt"/> scope.</summary>
    public static bool IsExempt => ExemptDepth.Value > 0;

    /// <summary>Marks the current async flow site-exempt until the returned token is disposed.</summary>
    public static IDisposable Exempt()
    {
        // The count flows into code started after this call, but a change made inside an awaited
        // async method does not flow back to its caller, so Exempt and its Dispose belong in the
        // same method.
        ExemptDepth.Value++;
        return new Release();
    }

    private sealed class Release : IDisposable
    {
        /// <summary>
        /// An int rather than a bool so Interlocked.Exchange can be used on it.
        /// </summary>
        private int _released;

        // Guarded so a stray second dispose cannot drive the count negative past its outer scope.
        public void Dispose()
        {
            // Exchange returns the previous value, so only the first Dispose decrements.
            if (Interlocked.Exchange(ref _released, 1) == 0)
            {
                ExemptDepth.Value--;
            }
        }
    }
}
