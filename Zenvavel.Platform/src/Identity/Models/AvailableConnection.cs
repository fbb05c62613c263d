/*
 * Wraps one external login provider descriptor as a single positional record.
 */
using Zenvavel.Framework.Core.Security.ExternalAuth;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed record AvailableConnection(ExternalLoginProviderDescriptor Descriptor);
