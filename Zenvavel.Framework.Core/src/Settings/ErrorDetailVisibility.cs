namespace Zenvavel.Framework.Core.Settings;

/// <summary>Who sees the technical details of an error on the error page.</summary>
public enum ErrorDetailVisibility
{
    Never,
    AdminsOnly,
    Always
}
