namespace Zenvavel.Framework.Core.Mobile;

/// <summary>The notification sources every module offers, by key.</summary>
public interface IMobileNotificationRegistry
{
    IReadOnlyList<IMobileNotificationSource> All { get; }

    IMobileNotificationSource? Find(string key);
}
