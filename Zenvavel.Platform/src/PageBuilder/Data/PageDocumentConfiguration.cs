/*
 * Configures how Entity Framework Core stores PageDocument: its table, its lookup indexes and its
 * optimistic-concurrency column.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zenvavel.Platform.Features.PageBuilder.Domain;

namespace Zenvavel.Platform.Features.PageBuilder.Data;

internal sealed class PageDocumentConfiguration : IEntityTypeConfiguration<PageDocument>
{
    public void Configure(EntityTypeBuilder<PageDocument> builder)
    {
        builder.ToTable("PageDocuments");
        // Unique, so saving a second document for the same page translation fails in the database.
        builder.HasIndex(document => document.PageTranslationId).IsUnique();
        builder.HasIndex(document => document.PageId);
        // An update made from a stale copy throws DbUpdateConcurrencyException.
        builder.Property(document => document.RowVersion).IsRowVersion();
    }
}
