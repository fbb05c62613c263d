namespace Zenvavel.Framework.Core.Backups;

/// <summary>Roughly how much a source would put in an archive.</summary>
public sealed record BackupSourceEstimate(long Items, long ByteSize, string Summary)
{
    public static BackupSourceEstimate Unknown { get; } = new(0, 0, "برآورد در دسترس نیست");
}
