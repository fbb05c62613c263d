using Zenvavel.Platform.Features.Installer.Models;

namespace Zenvavel.Platform.Features.Installer.Services;

/// <summary>
/// Opens a SQL Server connection with explicit, non-default options.
/// </summary>
/// <remarks>
/// The outcome is returned rather than thrown: cancellation is a user action,
/// not a program fault, and every other failure is an expected answer to
/// "did this connection string work".
/// </remarks>
public interface IDatabaseConnectionTester
{
    /// <summary>
    /// Returns a result for every outcome, including cancellation, so callers should inspect the
    /// result rather than wrap the call in a catch.
    /// </summary>
    Task<ConnectionTestResult> TestAsync(DatabaseConnectionInfo info, CancellationToken cancellationToken);
}
