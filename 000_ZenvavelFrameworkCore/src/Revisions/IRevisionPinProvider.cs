namespace Zenvavel.Framework.Core.Revisions;

public interface IRevisionPinProvider
{
}
