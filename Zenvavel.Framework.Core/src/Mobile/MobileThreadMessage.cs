namespace Zenvavel.Framework.Core.Mobile;

/// <summary>A message of a thread.</summary>
public sealed record MobileThreadMessage;
