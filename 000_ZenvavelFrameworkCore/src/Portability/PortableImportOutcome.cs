namespace Zenvavel.Framework.Core.Portability;

public sealed class PortableImportOutcome
{
}
