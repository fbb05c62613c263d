namespace Zenvavel.Framework.Core.Sms;

/// <summary>The moment a catalog message is to go out, as a catalog method parameter.</summary>
public readonly record struct SmsSendAt(DateTimeOffset AtUtc);
