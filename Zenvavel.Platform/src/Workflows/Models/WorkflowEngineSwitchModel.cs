namespace Zenvavel.Platform.Features.Workflows.Models;

/// <summary>
/// The view model of the workflow engine's master switch. <see cref="RunningEnabled"/> is whether
/// the engine is running now; <see cref="ConfiguredEnabled"/> is the persisted setting. When the
/// two differ, <see cref="RestartPending"/> is true. <see cref="PublishedCount"/> is the
/// published-workflow count, shown next to the switch for information.
/// </summary>
public sealed record WorkflowEngineSwitchModel(
    bool RunningEnabled,
    bool ConfiguredEnabled,
    bool CanRestart,
    bool ComesBackByItself,
    int? PublishedCount)
{
    /// <summary>
    /// Computed on every read rather than stored, so it can never disagree with the two flags it
    /// compares.
    /// </summary>
    public bool RestartPending => RunningEnabled != ConfiguredEnabled;
}
