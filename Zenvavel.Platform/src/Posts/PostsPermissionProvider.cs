/*
 * Declares the eight permission keys for posts and comments, each with a display label and the
 * "Content" group.
 */
using Zenvavel.Framework.Core.Security;

namespace Zenvavel.Platform.Features.Posts;

internal sealed class PostsPermissionProvider : IPermissionProvider
{
	/// <summary>
	/// A new collection is built on every call; the key strings are what permission checks compare
	/// against.
	/// </summary>
	public IEnumerable<PermissionDefinition> GetPermissions() =>
	[
		new("content.posts.view", "View posts", "Content"),
		new("content.posts.manage", "Create and edit post drafts", "Content"),
		new("content.posts.publish", "Publish and change published post status", "Content"),
		new("content.posts.read_private", "Read private posts on the public site", "Content"),
		new("content.posts.assign_author", "Assign posts to another author", "Content"),
		new("content.posts.delete", "Move, restore, and permanently delete posts", "Content"),
		new("content.comments.moderate", "Moderate post comments", "Content"),
		new("content.comments.settings", "Manage comment and feed settings", "Content")
	];
}
