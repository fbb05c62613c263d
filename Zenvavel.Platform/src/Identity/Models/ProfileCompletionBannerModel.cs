/*
 * Pairs a completion percentage with the profile fields still missing.
 */
using Zenvavel.Platform.Features.Identity.Services;

namespace Zenvavel.Platform.Features.Identity.Models;

public sealed record ProfileCompletionBannerModel(
	int CompletionPercent,
	IReadOnlyList<ProfileField> MissingFields);
