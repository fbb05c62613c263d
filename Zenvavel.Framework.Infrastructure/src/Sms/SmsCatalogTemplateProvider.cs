using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>Gives the admin screen and the strict validation the messages of every catalog.</summary>
internal sealed class SmsCatalogTemplateProvider : ISmsTemplateProvider
{
    private readonly SmsCatalogPlan _plan;

    /// <summary>
    /// Each registered catalog adds its own provider, so the admin screen sees the union of all
    /// catalogs.
    /// </summary>
    public SmsCatalogTemplateProvider(SmsCatalogPlan plan) => _plan = plan;

    public IEnumerable<SmsTemplateDescriptor> GetTemplates() => _plan.Templates;
}
