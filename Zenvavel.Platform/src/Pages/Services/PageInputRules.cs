namespace Zenvavel.Platform.Features.Pages.Services;

internal static class PageInputRules
{
    /// <summary>Returns null instead of throwing when the stamp is blank or not valid Base64.</summary>
    public static byte[]? ParseRowVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        try
        {
            return Convert.FromBase64String(value);
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
