/*
 * Declares a single activation step that takes a host, a site URL and a licence code.
 */
using Zenvavel.Framework.Core.Common;

namespace Zenvavel.Framework.Core.Updates;

public interface ISiteActivationService
{
    Task<Result<SiteActivationOutcome>> ActivateAsync(string host, string siteUrl, string licenseCode, CancellationToken cancellationToken = default);
}
