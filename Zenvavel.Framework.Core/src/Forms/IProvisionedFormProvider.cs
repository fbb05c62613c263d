namespace Zenvavel.Framework.Core.Forms;

/// <summary>
/// Yields provisioned form descriptors through GetForms.
/// </summary>
public interface IProvisionedFormProvider
{
    IEnumerable<ProvisionedFormDescriptor> GetForms();
}
