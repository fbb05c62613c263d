namespace Zenvavel.Framework.Core.Extensions;

/// <summary>An image from the extension repository.</summary>
public sealed record ExtensionRepositoryAsset(byte[] Content, string ContentType);
