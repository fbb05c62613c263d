namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>The argument of the background job that sends one queued SMS message.</summary>
public sealed record SendSmsJobArgs(Guid MessageId);
