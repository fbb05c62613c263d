namespace Zenvavel.Framework.Core.Sms;

/// <summary>
/// A mobile number in its two stored shapes: <see cref="International"/> (E.164 with a leading plus,
/// "+989121234567") and <see cref="National"/> (trunk zero and the national number, "09121234567").
/// A number outside the country it was read for has no national shape and gives its international one.
/// </summary>
public readonly record struct SmsPhoneNumber(string International, string National)
{
    public override string ToString() => International;
}
