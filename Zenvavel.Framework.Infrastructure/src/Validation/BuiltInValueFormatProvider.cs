/*
 * Supplies two value formats, a national code and a mobile number, and hands both normalizing and
 * validating to shared identifier and phone helpers. Normalize returns the input unchanged when
 * the helper cannot produce a normalized form. A bad value is therefore reported only by Validate,
 * which returns null on success and otherwise a message that embeds the caller's label.
 */
using Zenvavel.Framework.Core.Sms;
using Zenvavel.Framework.Core.Validation;

namespace Zenvavel.Framework.Infrastructure.Validation;

/// <summary>The stock formats: an Iranian national code and a mobile number.</summary>
public sealed class BuiltInValueFormatProvider : IValueFormatProvider
{
    public IEnumerable<IValueFormat> GetFormats() => [new NationalCodeFormat(), new MobileFormat()];

    private sealed class NationalCodeFormat : IValueFormat
    {
        public string Code => "national-code";

        public string DisplayName => "کد ملی";

        /// <summary>
        /// The ?? keeps the raw input whenever the helper returns null, so normalizing never loses
        /// the caller's text.
        /// </summary>
        public string Normalize(string value) => IranianIdentifiers.NormalizeNationalCode(value) ?? value;

        public string? Validate(string value, string label)
            => IranianIdentifiers.IsValidNationalCode(value) ? null : $"«{label}» کد ملی معتبری نیست.";
    }

    private sealed class MobileFormat : IValueFormat
    {
        public string Code => "mobile";

        public string DisplayName => "شمارهٔ موبایل";

        /// <summary>The national form (09121234567 for an Iranian number).</summary>
        public string Normalize(string value)
            => SmsPhoneNumbers.TryNormalize(value, out var number) ? number.National : value;

        /// <summary>
        /// This checks only that TryNormalize succeeds and discards the parsed number, so any value
        /// Normalize can convert also passes validation.
        /// </summary>
        public string? Validate(string value, string label)
            => SmsPhoneNumbers.TryNormalize(value, out _) ? null : $"«{label}» شمارهٔ موبایل معتبری نیست.";
    }
}
