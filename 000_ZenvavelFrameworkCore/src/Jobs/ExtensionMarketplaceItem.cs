namespace Zenvavel.Framework.Core.Jobs;

public sealed class ExtensionMarketplaceItem
{
}
