namespace Zenvavel.Framework.Core.Updates;

public interface ISiteLeaseStore
{
    bool HasCompletedBindingMigration { get; }

    /// <summary>True only after an online acceptance in this process.</summary>
    bool HasFreshOnlineValidation { get; }

    SiteLeaseResult Read();

    SiteLease? Accept(SignedLease lease);

    SiteLease? AcceptOnline(SignedLease lease, string expectedValidationNonce);
}
