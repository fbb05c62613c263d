/*
 * Declares the data shapes exchanged for a transfer: a hello request and its response, a progress
 * report, a grant request, a send request and a grant listing row. The hello and progress records
 * pin each JSON name with JsonPropertyName, so renaming a C# property leaves the wire format
 * unchanged. The other types carry no attributes and take their JSON names from whichever
 * serializer options handle them. The records use init-only setters, while the two request classes
 * stay mutable.
 */
using System.Text.Json.Serialization;

namespace Zenvavel.Platform.Features.SiteTransfer.Models;

/// <summary>Початкове рукостискання для продуктивного переносу.</summary>
public sealed record TransferHelloRequest
{
    /// <summary>
    /// Defaults to an empty string, so a body without "code" deserializes to "" rather than null.
    /// </summary>
    [JsonPropertyName("code")]
    public string Code { get; init; } = string.Empty;

    [JsonPropertyName("host")]
    public string? Host { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    [JsonPropertyName("fileName")]
    public string? FileName { get; init; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    /// <summary>
    /// An omitted "segments" leaves the empty array in place rather than null.
    /// </summary>
    [JsonPropertyName("segments")]
    public IReadOnlyList<string> Segments { get; init; } = Array.Empty<string>();
}

public sealed record TransferHelloResponse
{
    [JsonPropertyName("sessionId")]
    public Guid SessionId { get; init; }

    [JsonPropertyName("offset")]
    public long Offset { get; init; }

    [JsonPropertyName("chunkBytes")]
    public int ChunkBytes { get; init; }

    [JsonPropertyName("host")]
    public string? Host { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }
}

public sealed record TransferProgressResponse
{
    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("receivedBytes")]
    public long ReceivedBytes { get; init; }

    [JsonPropertyName("totalBytes")]
    public long TotalBytes { get; init; }

    /// <summary>
    /// Nullable, so it serializes as null whenever no record id is set.
    /// </summary>
    [JsonPropertyName("backupRecordId")]
    public Guid? BackupRecordId { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}

/// <summary>Заявка на видачу одноразового гранту.</summary>
public sealed class IssueGrantRequest
{
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The defaults of 30 minutes and 2048 megabytes apply only when the caller omits a value;
    /// nothing here checks ranges, so zero or negative numbers pass through.
    /// </summary>
    public int ExpiresInMinutes { get; set; } = 30;

    public string[] Segments { get; set; } = Array.Empty<string>();

    public int MaxMegabytes { get; set; } = 2048;
}

/// <summary>Запуск вивантаження на віддалений хост за кодом.</summary>
public sealed class StartSendRequest
{
    public string RemoteUrl { get; set; } = string.Empty;

    public string Code { get; set; } = string.Empty;

    public string[] Segments { get; set; } = Array.Empty<string>();

    /// <summary>
    /// Stays true unless the caller explicitly sends false.
    /// </summary>
    public bool ExcludeLogs { get; set; } = true;

    public string? Passphrase { get; set; }
}

/// <summary>Відображення одного запису реєстру грантів (без секретів).</summary>
public sealed record GrantListItem
{
    /// <summary>
    /// Because of required, every object initializer must set Id, Name, DisplayHint and State, or
    /// the code does not compile.
    /// </summary>
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string DisplayHint { get; init; }
    public DateTimeOffset ExpiresOnUtc { get; init; }
    public DateTimeOffset? ConsumedOnUtc { get; init; }
    public DateTimeOffset? RevokedOnUtc { get; init; }
    public string? PeerHost { get; init; }
    public string? ConsumedIp { get; init; }
    public bool IsUsable { get; init; }
    public required string State { get; init; }
}
