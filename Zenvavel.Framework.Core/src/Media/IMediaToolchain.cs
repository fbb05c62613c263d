namespace Zenvavel.Framework.Core.Media;

/// <summary>Finds and describes the ffmpeg/ffprobe binaries this server processes video with.</summary>
public interface IMediaToolchain
{
    /// <summary>What was found; a remembered answer until it expires or <see cref="Invalidate"/> is called.</summary>
    Task<MediaToolchainInfo> DescribeAsync(CancellationToken cancellationToken = default);

    /// <summary>Forgets the remembered answer, e.g. after the configured paths changed.</summary>
    void Invalidate();
}

/// <summary>Runs the toolchain self-test: binaries, encoders, a real test encode and the server's speed.</summary>
public interface IMediaToolchainDiagnostics
{
    Task<MediaToolchainReport> RunAsync(CancellationToken cancellationToken = default);
}
