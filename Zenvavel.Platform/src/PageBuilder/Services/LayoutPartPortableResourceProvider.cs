/*
 * Declares the single portable resource kind for header and footer layout parts, gated by the
 * page-builder manage permission.
 */
using System.Collections.Generic;
using Zenvavel.Framework.Core.Portability;

namespace Zenvavel.Platform.Features.PageBuilder.Services;

internal sealed class LayoutPartPortableResourceProvider : IPortableResourceProvider
{
    public IEnumerable<PortableResourceDescriptor> GetResources()
    {
        // MaxBytes 1_048_576 is 1024 × 1024 bytes, one mebibyte.
        yield return new PortableResourceDescriptor
        {
            Kind = "layout-part", DisplayName = "هدر یا فوتر", FileStem = "layout-part",
            SchemaVersion = 1, RequiredPermission = "admin.page_builder.manage", MaxBytes = 1_048_576
        };
    }
}
