namespace Zenvavel.Framework.Core.Abstractions;

/// <summary>The current time, injectable so that tests and guards can control it.</summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
}
