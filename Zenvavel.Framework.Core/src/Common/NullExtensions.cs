using System.Diagnostics.CodeAnalysis;

namespace Zenvavel.Framework.Core.Common;

/// <summary>Null test read as a call on the value.</summary>
public static class NullExtensions
{
    /// <summary>Whether <paramref name="value"/> is null.</summary>
    public static bool IsNull<T>([NotNullWhen(false)] this T? value) where T : class => value is null;
}
