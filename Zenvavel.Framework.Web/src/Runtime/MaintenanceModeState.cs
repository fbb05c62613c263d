using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Zenvavel.Framework.Web.Runtime;

/// <summary>
/// The process-wide maintenance switch an offline operation (a restore, an update) turns on for its
/// duration. The operation that turns it on gets an operator pass, so its operator keeps reaching the site.
/// </summary>
public sealed class MaintenanceModeState
{
    private readonly object _gate = new();
    private MaintenanceSnapshot _current = MaintenanceSnapshot.Inactive;
    private string? _pass;
    private DateTime _expectedEndUtc;

    public MaintenanceSnapshot Current
    {
        get
        {
            lock (_gate)
            {
                if (!_current.IsActive)
                {
                    return _current;
                }

                // Retry-After is what is left of the estimate, never under a minute.
                var remaining = (int)Math.Ceiling((_expectedEndUtc - DateTime.UtcNow).TotalSeconds);
                return _current with { RetryAfterSeconds = Math.Max(60, remaining) };
            }
        }
    }

    /// <summary>
    /// Turns maintenance on for <paramref name="owner"/> and returns the operator pass, or null when
    /// maintenance is already on: it is never taken over from its owner.
    /// </summary>
    public string? Begin(string owner, string reason, int estimatedMinutes)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);

        lock (_gate)
        {
            if (_current.IsActive)
            {
                return null;
            }

            var now = DateTime.UtcNow;
            _expectedEndUtc = now.AddMinutes(Math.Max(1, estimatedMinutes));
            _pass = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _current = new MaintenanceSnapshot(true, owner, reason, now, Math.Max(1, estimatedMinutes) * 60);
            return _pass;
        }
    }

    /// <summary>Turns maintenance off, but only for the owner that turned it on.</summary>
    public bool End(string owner)
    {
        lock (_gate)
        {
            if (!_current.IsActive || !string.Equals(_current.Owner, owner, StringComparison.Ordinal))
            {
                return false;
            }

            _current = MaintenanceSnapshot.Inactive;
            _pass = null;
            return true;
        }
    }

    /// <summary>Whether <paramref name="pass"/> is the pass issued for the running maintenance.</summary>
    public bool IsOperatorPass(string? pass)
    {
        string? expected;
        lock (_gate)
        {
            expected = _pass;
        }

        if (expected is null || string.IsNullOrEmpty(pass))
        {
            return false;
        }

        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(pass));
    }

    /// <summary>The self-contained holding page; it needs nothing the maintenance may have taken away.</summary>
    public static string RenderPage(MaintenanceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        var reason = WebUtility.HtmlEncode(string.IsNullOrWhiteSpace(snapshot.Reason)
            ? "سایت در حال نگهداری است و به‌زودی باز می‌گردد."
            : snapshot.Reason);
        var minutes = Math.Max(1, (int)Math.Ceiling(snapshot.RetryAfterSeconds / 60d));

        return $"""
            <!DOCTYPE html>
            <html lang="fa" dir="rtl">
            <head>
            <meta charset="utf-8">
            <meta name="viewport" content="width=device-width, initial-scale=1">
            <meta name="robots" content="noindex">
            <title>در حال نگهداری</title>
            </head>
            <body>
            <main>
            <h1>در حال نگهداری</h1>
            <p>{reason}</p>
            <p>حدود {minutes} دقیقهٔ دیگر دوباره سر بزنید.</p>
            </main>
            </body>
            </html>
            """;
    }
}
