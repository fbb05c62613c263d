namespace Zenvavel.Framework.Core.Updates;

/// <summary>Handles one signal command and returns a short status code for the service.</summary>
public interface ISiteSignalHandler
{
    string Command { get; }

    Task<string> HandleAsync(SiteSignal signal, CancellationToken cancellationToken);
}
