namespace Zenvavel.Framework.Core.Typography;

/// <summary>The script a font family is made for; pickers list families script by script in this order.</summary>
public enum FontScript
{
    Persian,
    Latin,
}
