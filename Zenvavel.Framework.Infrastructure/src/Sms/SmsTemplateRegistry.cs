using Zenvavel.Framework.Core.Sms;

namespace Zenvavel.Framework.Infrastructure.Sms;

/// <summary>
/// Every template the registered providers declare, by code (case-insensitive; the first
/// declaration of a code wins), ordered by category and code.
/// </summary>
internal sealed class SmsTemplateRegistry : ISmsTemplateRegistry
{
    private readonly Dictionary<string, SmsTemplateDescriptor> _byCode = new(StringComparer.OrdinalIgnoreCase);

    public SmsTemplateRegistry(IEnumerable<ISmsTemplateProvider> providers)
    {
        foreach (var template in providers.SelectMany(provider => provider.GetTemplates()))
        {
            _byCode.TryAdd(template.Code, template);
        }

        All = _byCode.Values.OrderBy(template => template.Category, StringComparer.OrdinalIgnoreCase)
            .ThenBy(template => template.Code, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public IReadOnlyList<SmsTemplateDescriptor> All { get; }

    public SmsTemplateDescriptor? Find(string code)
        => string.IsNullOrWhiteSpace(code) ? null : _byCode.GetValueOrDefault(code.Trim());
}
