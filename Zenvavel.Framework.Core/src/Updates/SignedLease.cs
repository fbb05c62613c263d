namespace Zenvavel.Framework.Core.Updates;

/// <summary>A lease as the update service signs it: the Base64 JSON document and its Base64 signature.</summary>
public sealed record SignedLease(string Document, string Signature);
