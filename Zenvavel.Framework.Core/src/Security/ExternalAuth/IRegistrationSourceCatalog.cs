namespace Zenvavel.Framework.Core.Security.ExternalAuth;

/// <summary>Every declared registration source.</summary>
public interface IRegistrationSourceCatalog
{
    IReadOnlyList<RegistrationSourceDescriptor> All { get; }

    /// <summary>The source with <paramref name="key"/> (ignoring case), or a fallback descriptor; never null.</summary>
    RegistrationSourceDescriptor Resolve(string? key);
}
