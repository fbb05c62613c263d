namespace Zenvavel.Framework.Core.Revisions;

public sealed class RevisionPurgeOptions
{
}
