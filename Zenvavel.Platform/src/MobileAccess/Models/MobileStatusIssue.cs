/*
 * Pairs a component name with an issue code and a readable message.
 */
namespace Zenvavel.Platform.Features.MobileAccess.Models;

public sealed record MobileStatusIssue(
    string Component,
    string Code,
    string Message
);
