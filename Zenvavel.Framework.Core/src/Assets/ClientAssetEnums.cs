namespace Zenvavel.Framework.Core.Assets;

/// <summary>The kind of a client asset file; every kind other than Stylesheet is written as a script.</summary>
public enum ClientAssetKind
{
    Stylesheet,
    Javascript
}

/// <summary>The text direction a file serves; Any goes out for either direction.</summary>
public enum ClientAssetDirection
{
    Any,
    Ltr,
    Rtl
}

/// <summary>Where in the page a queued asset is written.</summary>
public enum ClientAssetPosition
{
    Head,
    HeadEnd,
    BodyStart,
    BeforeClosingBody
}
