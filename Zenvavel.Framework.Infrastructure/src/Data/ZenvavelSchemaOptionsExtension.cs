using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Zenvavel.Framework.Infrastructure.Data;

/// <summary>
/// Carries the configured Zenvavel SQL Server schema on the <c>DbContextOptions</c>, so the migrations SQL
/// generator can read it. It has no services of its own; its identity feeds into the option-set identity
/// the service provider caches by, so each schema gets its own provider.
/// </summary>
public sealed class ZenvavelSchemaOptionsExtension : IDbContextOptionsExtension
{
    /// <summary>
    /// Built once on first access and reused.
    /// </summary>
    private DbContextOptionsExtensionInfo? _info;

    public ZenvavelSchemaOptionsExtension(string schema)
    {
        // Stored as given; UseZenvavelSqlServer passes the already-normalized value.
        Schema = schema;
    }

    /// <summary>The schema the Zenvavel tables live in (e.g. <c>Docker</c>); never <c>dbo</c>.</summary>
    public string Schema { get; }

    public DbContextOptionsExtensionInfo Info => _info ??= new ExtensionInfo(this);

    public void ApplyServices(IServiceCollection services)
    {
    }

    public void Validate(IDbContextOptions options)
    {
    }

    private sealed class ExtensionInfo : DbContextOptionsExtensionInfo
    {
        public ExtensionInfo(ZenvavelSchemaOptionsExtension extension)
            : base(extension)
        {
        }

        private ZenvavelSchemaOptionsExtension Extension => (ZenvavelSchemaOptionsExtension)base.Extension;

        /// <summary>
        /// This extension only carries data; SQL Server remains the database provider.
        /// </summary>
        public override bool IsDatabaseProvider => false;

        public override string LogFragment => $"using schema '{Extension.Schema}' ";

        /// <summary>
        /// Hash and equality both compare Schema ordinally and must agree; Data and data therefore
        /// get separate service providers.
        /// </summary>
        public override int GetServiceProviderHashCode()
            => Extension.Schema.GetHashCode(StringComparison.Ordinal);

        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
            => other is ExtensionInfo that && string.Equals(that.Extension.Schema, Extension.Schema, StringComparison.Ordinal);

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            => debugInfo["Zenvavel:Database:Schema"] = Extension.Schema;
    }
}
