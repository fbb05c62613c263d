/*
 * Maps PostComment to the PostComments table. It sets length caps and required columns, stores
 * status as text and uses a row version for concurrency. Comments link to a parent comment, and
 * indexes support listing by content, culture, status and date and lookup by parent or email hash.
 */
using Zenvavel.Platform.Features.Posts.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Zenvavel.Platform.Features.Posts.Data;

internal sealed class PostCommentConfiguration : IEntityTypeConfiguration<PostComment>
{
	public void Configure(EntityTypeBuilder<PostComment> builder)
	{
		builder.ToTable("PostComments");

		builder.Property(comment => comment.ContentType).HasMaxLength(32).IsRequired();
		builder.Property(comment => comment.Culture).HasMaxLength(16).IsRequired();
		builder.Property(comment => comment.AuthorName).HasMaxLength(160).IsRequired();
		builder.Property(comment => comment.AuthorEmail).HasMaxLength(256);
		// Fixed-length columns are padded to 64 characters, so values shorter than that come back
		// with trailing spaces.
		builder.Property(comment => comment.AuthorEmailHash).HasMaxLength(64).IsFixedLength();
		builder.Property(comment => comment.AuthorWebsite).HasMaxLength(1000);
		builder.Property(comment => comment.Body).HasMaxLength(5000).IsRequired();
		// The enum is stored by member name, so renaming a member changes which stored rows match
		// it.
		builder.Property(comment => comment.Status).HasConversion<string>().HasMaxLength(24);
		builder.Property(comment => comment.IpHash).HasMaxLength(64).IsFixedLength();
		builder.Property(comment => comment.UserAgent).HasMaxLength(512);
		builder.Property(comment => comment.RowVersion).IsRowVersion();

		// The parent link has no navigation back to the replies, and no cascade is configured, so
		// deleting a comment does not delete its replies.
		builder.HasOne(comment => comment.Parent).WithMany().HasForeignKey(comment => comment.ParentId).OnDelete(DeleteBehavior.NoAction);
		builder.HasIndex(comment => new { comment.ContentType, comment.ContentId, comment.Culture, comment.Status, comment.CreatedOnUtc });
		builder.HasIndex(comment => new { comment.Culture, comment.Status, comment.CreatedOnUtc });
		builder.HasIndex(comment => comment.ParentId);
		builder.HasIndex(comment => comment.AuthorEmailHash);
	}
}
