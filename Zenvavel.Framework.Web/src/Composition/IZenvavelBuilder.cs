/*
 * Exposes the service collection, configuration and web host environment together, so a registrar
 * receives all three through one object.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Framework.Web.Composition;

public interface IZenvavelBuilder
{
    IServiceCollection Services { get; }

    IConfiguration Configuration { get; }

    IWebHostEnvironment Environment { get; }
}
