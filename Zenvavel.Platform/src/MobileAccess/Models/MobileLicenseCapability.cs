namespace Zenvavel.Platform.Features.MobileAccess.Models;

// A license feature and whether it is granted.
public sealed record MobileLicenseCapability(string Key, string Label, bool Granted);
