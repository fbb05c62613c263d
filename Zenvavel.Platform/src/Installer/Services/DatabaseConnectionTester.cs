/*
 * Tests the entered settings by opening a connection from BuildForMaster with an 8-second connect
 * timeout, then counting rows in sys.databases whose name matches the target database. Every
 * outcome except cancellation comes back as a ConnectionTestResult instead of an exception.
 * Success carries a message saying whether the database already exists. A SqlException is turned
 * into a message by Describe, keyed on its error number. Any other error gets a generic message.
 */
using System.Data.Common;
using System.Globalization;
using Microsoft.Data.SqlClient;
using Zenvavel.Platform.Features.Installer.Models;

namespace Zenvavel.Platform.Features.Installer.Services;

public sealed class DatabaseConnectionTester : IDatabaseConnectionTester
{
    private readonly DatabaseConnectionBuilder _connectionBuilder;

    public DatabaseConnectionTester(DatabaseConnectionBuilder connectionBuilder)
    {
        _connectionBuilder = connectionBuilder;
    }

    public async Task<ConnectionTestResult> TestAsync(
        DatabaseConnectionInfo info,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(info);

        var connectionString = _connectionBuilder.BuildForMaster(info, connectTimeoutSeconds: 8);

        try
        {
            // Creating and opening the connection inside the try means that failures to open are
            // reported as a result rather than thrown.
            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);

            var databaseExists = await DatabaseExistsAsync(
                connection,
                info.Database,
                cancellationToken).ConfigureAwait(false);

            var message = databaseExists
                ? "اتصال برقرار شد. پایگاه‌داده موجود است و از آن استفاده خواهد شد."
                : "اتصال برقرار شد. پایگاه‌داده وجود ندارد و هنگام نصب ساخته می‌شود.";

            return new ConnectionTestResult(true, message, databaseExists);
        }
        catch (SqlException exception)
        {
            return new ConnectionTestResult(false, Describe(exception), false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not reported as a failed connection; this catch
            // must stay above the general catch, which would otherwise swallow it.
            throw;
        }
        catch (Exception)
        {
            // No exception detail reaches the message here, unlike the SqlException path, which
            // can include an error number.
            return new ConnectionTestResult(
                false,
                "اتصال به پایگاه‌داده ناموفق بود. اطلاعات واردشده را بررسی کنید.",
                false);
        }
    }

    private static async Task<bool> DatabaseExistsAsync(
        SqlConnection connection,
        string database,
        CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        // The name is passed as a parameter, not concatenated into the SQL text.
        command.CommandText = "SELECT COUNT(1) FROM sys.databases WHERE name = @name;";

        var parameter = command.CreateParameter();
        parameter.ParameterName = "@name";
        parameter.Value = database;
        command.Parameters.Add(parameter);

        var value = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // COUNT always returns a number, so a missing database gives 0 and false, while a match
        // gives 1 and true.
        return Convert.ToInt32(value, CultureInfo.InvariantCulture) > 0;
    }

    /// <summary>
    /// تبدیل خطای فنی SQL به پیام فارسی قابل نمایش برای کاربر.
    /// </summary>
    private static string Describe(SqlException ex)
    {
        // Numbers are grouped by message: -1, 2, 53, 258, 40 and 10061 give the server-unreachable
        // text, 18456 gives the wrong-credentials text, and 4060 or 911 give the target-access
        // text. Any other number, for example 1234, falls to the default message, which includes
        // "1234" as the error code.
        return ex.Number switch
        {
            -1 or 2 or 53 or 258 or 40 or 10061
                => "سرور پایگاه‌داده در دسترس نیست. آدرس سرور و روشن بودن سرویس SQL Server را بررسی کنید.",
            18456 => "نام کاربری یا رمز عبور پایگاه‌داده نادرست است.",
            4060 or 911 => "دسترسی به پایگاه‌داده مقصد ممکن نیست.",
            _ => $"اتصال به پایگاه‌داده ناموفق بود (کد خطا: {ex.Number}). اطلاعات واردشده را بررسی کنید.",
        };
    }
}

/// <summary>نتیجه آزمایش اتصال به پایگاه‌داده.</summary>
/// <param name="Success">آیا اتصال برقرار شد؟</param>
/// <param name="Message">پیام فارسی قابل نمایش به کاربر.</param>
/// <param name="DatabaseExists">آیا پایگاه‌داده انتخاب‌شده از پیش وجود دارد؟</param>
public sealed record ConnectionTestResult(bool Success, string Message, bool DatabaseExists);
