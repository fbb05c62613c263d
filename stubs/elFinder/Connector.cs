// Stand-in for the elFinder.NetCore package: its 1.6.0 release needs SixLabors.ImageSharp 3 (a paid
// licence) and fails to load without it, so Zenvavel.Platform compiles these files in its place.
// Only the members Zenvavel calls are here.

namespace elFinder.NetCore;

/// <summary>The elFinder connector over one driver.</summary>
public class Connector
{
    private readonly IDriver driver;

    public Connector(IDriver driver)
    {
        ArgumentNullException.ThrowIfNull(driver);
        this.driver = driver;
    }

    public MimeDetectOption MimeDetect { get; set; }
}
