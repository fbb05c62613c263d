namespace Zenvavel.Framework.Core.Mobile;

/// <summary>
/// A screen a module offers the mobile app. A screen also implements at least one of the kind
/// interfaces (collection, record, upload, dashboard), which say what the app draws.
/// </summary>
public interface IMobileScreen
{
    MobileScreenDescriptor Descriptor { get; }

    IReadOnlyList<MobileScreenAction> Actions { get; }
}
