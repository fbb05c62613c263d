namespace Zenvavel.Framework.Core.Sms;

/// <summary>Contributes message templates declared in code.</summary>
public interface ISmsTemplateProvider
{
    IEnumerable<SmsTemplateDescriptor> GetTemplates();
}

/// <summary>Every template all providers declare.</summary>
public interface ISmsTemplateRegistry
{
    IReadOnlyList<SmsTemplateDescriptor> All { get; }

    SmsTemplateDescriptor? Find(string code);
}

/// <summary>Every installed gateway kind.</summary>
public interface ISmsProviderRegistry
{
    IReadOnlyList<ISmsProvider> All { get; }

    ISmsProvider? Find(string providerId);
}

/// <summary>Adds gateway kinds to the <see cref="ISmsProviderRegistry"/>.</summary>
public interface ISmsProviderRegistrar
{
    IEnumerable<ISmsProvider> GetProviders();
}
