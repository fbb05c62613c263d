/*
 * A feature returns named groups of origins its forms may post to.
 */
namespace Zenvavel.Framework.Core.Security.ContentSecurity;

/// <summary>Declares outside form-action origins.</summary>
public interface IFormActionOriginProvider
{
    IEnumerable<FormActionOriginDescriptor> GetFormActionOrigins();
}
