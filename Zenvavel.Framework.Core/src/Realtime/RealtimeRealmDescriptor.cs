namespace Zenvavel.Framework.Core.Realtime;

/// <summary>
/// A realm a module declares (registered as a service): its prefix, and whether a visitor who is not signed in
/// may subscribe to its channels. A declared realm with no authorizer of its own lets every such subscriber join.
/// </summary>
public sealed record RealtimeRealmDescriptor(string Prefix, bool AllowAnonymous = false);
