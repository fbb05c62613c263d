/*
 * Runs the .sql seed scripts from a directory against the given connection string inside a single
 * transaction. The directory comes from Zenvavel:Installer:SeedPath, or Install/Seed when that is
 * blank, and is resolved under the content root. A missing directory, or one with no .sql files,
 * returns before any connection is opened. Files run in file-name order, and each is split into
 * batches at GO lines. Every batch uses one connection and one transaction, so any failure rolls
 * back every script and rethrows.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Platform.Features.Installer.Services;

public sealed partial class SeedScriptRunner
{
    private readonly IHostEnvironment _environment;
    private readonly IConfiguration _configuration;
    private readonly ILogger<SeedScriptRunner> _logger;

    public SeedScriptRunner(
        IHostEnvironment environment,
        IConfiguration configuration,
        ILogger<SeedScriptRunner> logger)
    {
        _environment = environment;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// تمام فایل‌های دارای پسوند <c>.sql</c> را به ترتیب نام فایل (صعودی، بدون حساسیت به بزرگی و کوچکی حروف) اجرا می‌کند.
    /// </summary>
    /// <param name="connectionString">رشته اتصال هدف (پایگاه‌داده نهایی).</param>
    public async Task RunAsync(string connectionString, CancellationToken cancellationToken)
    {
        var seedRelativePath = _configuration["Zenvavel:Installer:SeedPath"];
        if (string.IsNullOrWhiteSpace(seedRelativePath))
        {
            seedRelativePath = Path.Combine("Install", "Seed");
        }

        var seedDirectory = Path.Combine(_environment.ContentRootPath, seedRelativePath);
        if (!Directory.Exists(seedDirectory))
        {
            _logger.LogInformation("No seed directory found at {Directory}; skipping seed scripts.", seedDirectory);
            return;
        }

        var scriptFiles = Directory
            .GetFiles(seedDirectory, "*.sql")
            .OrderBy(static path => Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (scriptFiles.Length == 0)
        {
            return;
        }

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

        // BeginTransactionAsync returns a DbTransaction, so the cast is needed to get the
        // SqlTransaction type.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            foreach (var file in scriptFiles)
            {
                var sql = await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false);
                // GO is not SQL, so each script is cut into batches at lines holding only GO. The
                // match ignores case and surrounding spaces, so "  go  " splits the script, but
                // "GO 5" and "GOTO" do not.
                foreach (var batch in BatchSeparator().Split(sql))
                {
                    // Blank pieces, such as the text after a final GO line, are skipped rather
                    // than sent as empty commands.
                    if (string.IsNullOrWhiteSpace(batch))
                    {
                        continue;
                    }

                    await using var command = connection.CreateCommand();
                    // SqlClient rejects a command on a connection with an open transaction unless
                    // the command is enlisted in that transaction.
                    command.Transaction = transaction;
                    command.CommandText = batch;
                    await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
                }

                // This is logged before the commit, so a file reported as applied can still be
                // rolled back by a later failure.
                _logger.LogInformation("Applied seed script {File}.", Path.GetFileName(file));
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            // Rethrowing after the rollback lets the caller see the original error, with no seed
            // changes left in the database.
            throw;
        }
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^\s*GO\s*$", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Multiline)]
    private static partial System.Text.RegularExpressions.Regex BatchSeparator();
}
