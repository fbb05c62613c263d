namespace Zenvavel.Framework.Core.Forms;

public interface IProvisionedFormRegistry
{
    IReadOnlyCollection<ProvisionedFormDescriptor> All { get; }

    /// <summary>
    /// Looks a form up by id. Returns null when none matches.
    /// </summary>
    ProvisionedFormDescriptor? Find(Guid id);
}
