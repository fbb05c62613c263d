/*
 * Contract for a component that registers itself against an IZenvavelBuilder.
 */
namespace Zenvavel.Framework.Web.Composition;

public interface IFeatureRegistrar
{
    void Register(IZenvavelBuilder zenvavel);
}
