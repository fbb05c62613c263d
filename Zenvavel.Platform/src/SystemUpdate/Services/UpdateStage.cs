namespace Zenvavel.Platform.Features.SystemUpdate.Services;

/// <summary>The externally observable phase of an application update.</summary>
public enum UpdateStage
{
    /// <summary>No update is in progress and none has been started.</summary>
    Idle,

    /// <summary>Archive bytes are being received and written to quarantine.</summary>
    Downloading,

    /// <summary>Digest comparison is in progress before anything is unpacked.</summary>
    Verifying,

    /// <summary>Apply files are being overlaid by the update executable.</summary>
    Extracting,

    /// <summary>The apply process was started and is awaiting restart.</summary>
    Launching,

    /// <summary>The new build is running and awaiting confirmation via health/version.</summary>
    WaitingRestart,

    /// <summary>The pipeline ended before completion; see message and rollback state.</summary>
    Failed,
}
