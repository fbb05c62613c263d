/*
 * Gathers chunked-upload policies from every registered provider into one case-insensitive lookup
 * keyed by trimmed container name. The lookup is built once in the constructor, and Find and All
 * only read that frozen snapshot afterwards.
 */
using System.Collections.Frozen;
using Zenvavel.Framework.Core.Jobs;
using Zenvavel.Framework.Core.Scheduling;
using Zenvavel.Framework.Core.Storage;
using Microsoft.Extensions.Logging;

namespace Zenvavel.Framework.Infrastructure.Storage;

internal sealed class ChunkedUploadPolicyRegistry : IChunkedUploadPolicyRegistry
{
	private readonly FrozenDictionary<string, ChunkedUploadPolicy> _byContainer;

	public ChunkedUploadPolicyRegistry(IEnumerable<IChunkedUploadPolicyProvider> providers)
	{
		ArgumentNullException.ThrowIfNull(providers);
		var policies = new Dictionary<string, ChunkedUploadPolicy>(StringComparer.OrdinalIgnoreCase);
		foreach (var policy in providers.SelectMany(provider => provider.GetPolicies()))
		{
			if (!string.IsNullOrWhiteSpace(policy.Container))
			{
				// Blank container names are skipped. A later policy overwrites an earlier one for
				// the same trimmed name, so " Docs" and "docs" end up as a single entry.
				policies[policy.Container.Trim()] = policy;
			}
		}

		_byContainer = policies.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
		All = [.. _byContainer.Values];
	}

	public IReadOnlyCollection<ChunkedUploadPolicy> All { get; }

	public ChunkedUploadPolicy? Find(string container)
	{
		// A null or blank name returns null rather than throwing.
		return string.IsNullOrWhiteSpace(container)
			? null
			: _byContainer.GetValueOrDefault(container.Trim());
	}
}
