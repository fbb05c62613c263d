namespace Zenvavel.Framework.Core.Mobile;

/// <summary>The screens every module offers, by key, with their sections in menu order.</summary>
public interface IMobileScreenRegistry
{
    IReadOnlyList<MobileScreenDescriptor> All { get; }

    IReadOnlyList<MobileScreenSection> Sections { get; }

    IMobileScreen? Find(string key);
}
