namespace Zenvavel.Framework.Core.Api;

/// <summary>The device an API session is bound to: its id and the thumbprint of its key.</summary>
public sealed record ApiDeviceBinding(Guid DeviceId, string KeyThumbprint);
