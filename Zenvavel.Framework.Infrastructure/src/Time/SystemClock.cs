/*
 * Supplies IClock with the real current UTC time from DateTimeOffset.UtcNow.
 */
using Zenvavel.Framework.Core.Abstractions;

namespace Zenvavel.Framework.Infrastructure.Time;

internal sealed class SystemClock : IClock
{
	public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
