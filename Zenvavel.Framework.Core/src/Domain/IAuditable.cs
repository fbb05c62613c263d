namespace Zenvavel.Framework.Core.Domain;

/// <summary>An entity stamped with who created and last modified it, and when.</summary>
public interface IAuditable
{
    DateTimeOffset CreatedOnUtc { get; set; }

    Guid? CreatedById { get; set; }

    DateTimeOffset? ModifiedOnUtc { get; set; }

    Guid? ModifiedById { get; set; }
}
