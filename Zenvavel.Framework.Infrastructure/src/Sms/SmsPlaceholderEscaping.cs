namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// How a resolved template parameter is escaped before being placed in a payload.
/// </summary>
internal enum SmsPlaceholderEscaping
{
    /// <summary>Inserted verbatim.</summary>
    None = 0,

    /// <summary>Escaped as JSON string content.</summary>
    Json,

    /// <summary>Escaped for a URL.</summary>
    Url
}
