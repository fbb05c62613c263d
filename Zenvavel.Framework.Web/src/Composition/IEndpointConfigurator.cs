/*
 * Contract for a component that adds its routes to an endpoint route builder.
 */
using Microsoft.AspNetCore.Routing;

namespace Zenvavel.Framework.Web.Composition;

public interface IEndpointConfigurator
{
    void MapEndpoints(IEndpointRouteBuilder endpoints);
}
