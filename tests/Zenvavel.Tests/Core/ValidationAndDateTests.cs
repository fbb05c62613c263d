/*
 * Checks Iranian national code validation and normalization, and the Jalali date helpers for
 * formatting and parsing. Inputs may carry Persian digits and dashes, and the tests expect these
 * to be mapped to ASCII digits and stripped before checking.
 */
using Zenvavel.Framework.Core.Globalization;
using Zenvavel.Framework.Core.Validation;

namespace Zenvavel.Tests.Core;

public sealed class ValidationAndDateTests
{
    /// <summary>
    /// Changing only the last digit makes a valid code fail, and a wrong length or letters fail as
    /// well.
    /// </summary>
    [Theory]
    [InlineData("0499370899", true)]
    [InlineData("۰۴۹۹۳۷۰۸۹۹", true)]
    [InlineData("049-937-0899", true)]
    [InlineData("0499370898", false)]
    [InlineData("123", false)]
    [InlineData("abcdefghij", false)]
    public void National_codes_are_checked_by_their_check_digit(string code, bool expected)
    {
        Assert.Equal(expected, IranianIdentifiers.IsValidNationalCode(code));
    }

    [Fact]
    public void The_national_code_attribute_passes_empty_values_only()
    {
        // Null and whitespace pass, while any other value must carry a valid check digit.
        // Normalization strips dashes, maps Persian digits and returns null for blank input.
        var attribute = new NationalCodeAttribute();

        Assert.True(attribute.IsValid(null));
        Assert.True(attribute.IsValid(" "));
        Assert.True(attribute.IsValid("0499370899"));
        Assert.False(attribute.IsValid("0499370898"));
        Assert.Null(IranianIdentifiers.NormalizeNationalCode("  "));
        Assert.Equal("0499370899", IranianIdentifiers.NormalizeNationalCode("۰۴۹-۹۳۷-۰۸۹۹"));
    }

    [Fact]
    public void Jalali_dates_format_with_persian_digits_and_refuse_a_bad_month_or_a_time()
    {
        // 20 March 2024 formats as the first day of 1403 in Persian digits. TryParseDate refuses
        // month 13 and any date that carries a time.
        Assert.Equal("۱۴۰۳/۰۱/۰۱", PersianDate.Format(new DateOnly(2024, 3, 20)));
        Assert.False(PersianDate.TryParseDate("1403/13/01", out _));
        Assert.False(PersianDate.TryParseDate("1403/01/01 10:00", out _));
    }

    [Fact]
    public void Local_date_times_need_a_time_and_keep_the_wall_clock()
    {
        // TryParseLocal requires a time and formats back to the same wall-clock time.
        // TryParseDateTime accepts a bare date as local midnight but refuses hour 25.
        Assert.False(PersianDate.TryParseLocal("1403/01/01", out _));
        Assert.True(PersianDate.TryParseLocal("1403/01/01 14:30", out var moment));
        Assert.Equal("۱۴۰۳/۰۱/۰۱ ۱۴:۳۰", PersianDate.Format(moment, withTime: true));
        Assert.True(PersianDate.TryParseDateTime("1403/01/01", out var midnight));
        Assert.Equal(TimeSpan.Zero, TimeZoneInfo.ConvertTime(midnight, TimeZoneInfo.Local).TimeOfDay);
        Assert.False(PersianDate.TryParseDateTime("1403/01/01 25:00", out _));
        Assert.Equal("123", "۱۲۳".ToAsciiDigits());
    }
}
