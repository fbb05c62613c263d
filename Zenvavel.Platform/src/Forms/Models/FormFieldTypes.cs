/*
 * Names each field type as a case-sensitive string constant and groups the types with predicates
 * for options, multiple values, ranges, numbers, secrets, placeholders, length limits and
 * validation. All holds the 26 type strings in an ordinal set, and the predicates compare with
 * ordinal string equality, so the two agree.
 */
namespace Zenvavel.Platform.Features.Forms.Models;

public static class FormFieldTypes
{
    public const string Text = "text";
    public const string Email = "email";
    public const string Tel = "tel";
    public const string Url = "url";
    public const string Number = "number";
    public const string TextArea = "textarea";
    public const string Select = "select";
    public const string Radio = "radio";
    public const string Checkbox = "checkbox";
    public const string CheckboxGroup = "checkboxGroup";
    public const string Date = "date";
    public const string Time = "time";
    public const string Rating = "rating";
    public const string Range = "range";
    public const string Hidden = "hidden";
    public const string File = "file";
    public const string Province = "province";
    public const string City = "city";
    public const string Password = "password";
    public const string PasswordConfirm = "passwordConfirm";
    public const string Heading = "heading";
    public const string Paragraph = "paragraph";
    public const string Divider = "divider";
    public const string Spacer = "spacer";
    public const string Html = "html";
    public const string Step = "step";

    public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Text, Email, Tel, Url, Password, PasswordConfirm, Number, TextArea, Select,
        Radio, Checkbox, CheckboxGroup, Date, Time, Rating, Range, Hidden, File,
        Province, City, Heading, Paragraph, Divider, Spacer, Html, Step,
    };

    /// <summary>
    /// These three upload kind strings are separate from the field types, and none of them is in
    /// All.
    /// </summary>
    public static readonly IReadOnlySet<string> UploadKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "image",
        "video",
        "document",
    };

    /// <summary>
    /// Each helper needs the exact type string, so a differently cased string or null matches
    /// nothing and returns false.
    /// </summary>
    public static bool HasOptions(string type) => type == Select || type == Radio || type == CheckboxGroup;
    /// <summary>
    /// File counts as multi-value even though HasOptions excludes it, while Checkbox is in neither
    /// set.
    /// </summary>
    public static bool IsMultiValue(string type) => type == CheckboxGroup || type == File;
    public static bool IsRegion(string type) => type == Province || type == City;
    public static bool IsDisplayOnly(string type) => type is Heading or Paragraph or Divider or Spacer or Html or Step;
    /// <summary>
    /// Every type that passes IsNumeric also passes HasRange, while Date and Time pass only
    /// HasRange.
    /// </summary>
    public static bool HasRange(string type) => type is Number or Date or Time or Range or Rating;
    public static bool IsNumeric(string type) => type is Number or Range or Rating;
    public static bool IsSecret(string type) => type is Password or PasswordConfirm;
    /// <summary>
    /// Number is the only type that accepts a placeholder but not a maximum length.
    /// </summary>
    public static bool AcceptsPlaceholder(string type)
        => type is Text or Email or Tel or Url or Password or TextArea or PasswordConfirm or Number;
    public static bool AcceptsMaxLength(string type)
        => type is Text or Email or Tel or Url or Password or TextArea or PasswordConfirm;
    /// <summary>
    /// Hidden accepts validation without accepting a placeholder or maximum length, while Email and
    /// Url accept both of those but not validation.
    /// </summary>
    public static bool AcceptsValidation(string type) => type is Text or Tel or Number or TextArea or Hidden;
}
