namespace Zenvavel.Framework.Core.Domain;

/// <summary>An entity that is flagged as deleted instead of being removed.</summary>
public interface ISoftDelete
{
    bool IsDeleted { get; set; }

    DateTimeOffset? DeletedOnUtc { get; set; }
}
