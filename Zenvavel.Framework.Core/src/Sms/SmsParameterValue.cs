namespace Zenvavel.Framework.Core.Sms;

/// <summary>One template parameter and the text it stands for, e.g. ("code", "48213").</summary>
public sealed record SmsParameterValue(string Name, string Text);
