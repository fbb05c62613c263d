namespace Zenvavel.Framework.Web.Ui;

internal static class OtpAssetPaths
{
    /// <summary>
    /// Paths are written as "module:relative path", so Script becomes
    /// "Framework.Web:js/zenvavel-otp.js".
    /// </summary>
    private const string Module = "Framework.Web:";
    public const string Script = $"{Module}js/zenvavel-otp.js";
    public const string Styles = $"{Module}css/zenvavel-otp.css";
}
