/*
 * Immutable settings record with a default for every preference. Its conversion methods copy the
 * relevant fields into playback and AI planning options. RememberScriptPath returns an updated
 * copy rather than changing the record, so callers must keep the returned instance.
 */
using Syravel.Modern.Application.Ai;
using Syravel.Modern.Application.Localization;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Settings;

public sealed record AppSettings(
    int RepeatPlaybackCount = 1,
    decimal PlaybackSpeedMultiplier = 1m,
    bool CompensatePlaybackTiming = true,
    bool UseHighResolutionTimer = false,
    int PlaybackStartDelaySeconds = 0,
    bool HideWhilePlaying = false,
    bool MinimizeOtherWindowsBeforePlayback = false,
    int RecordingStartDelaySeconds = 0,
    bool HideWhileRecording = false,
    bool RecordMouseMoves = true,
    bool SuppressKeyboardRepeatWhileRecording = false,
    int MouseMoveRecordingPrecision = 100,
    bool StartWithWindows = false,
    bool PlayLastScriptOnStartup = false,
    bool AssociateFileExtensions = true,
    string LanguageCode = SupportedLanguageCatalog.DefaultLanguageCode,
    string StartRecordingHotKey = "Shift+R",
    string StopRecordingHotKey = "Shift+E",
    string StartPlaybackHotKey = "Shift+Return",
    string StopPlaybackHotKey = "Shift+Escape",
    string? LastScriptPath = null,
    IReadOnlyList<string>? RecentScriptPaths = null,
    bool AiFeaturesEnabled = false,
    string AiModel = AiPlanningOptions.DefaultModel,
    bool AiScreenContextEnabled = false,
    int AiAgentMaxTurns = 12,
    bool AiUnattendedAgentEnabled = false,
    PlaybackTimingMode NewMacroPlaybackTimingMode = PlaybackTimingMode.Accurate,
    string? PresentedLegalNoticeVersion = null,
    bool AutomaticallyCheckForUpdates = true,
    DateTimeOffset? LastUpdateCheckUtc = null,
    bool ReceivePreviewUpdates = false)
{
    public PlaybackOptions ToPlaybackOptions() =>
        new(RepeatPlaybackCount, PlaybackSpeedMultiplier, CompensatePlaybackTiming);

    /// <summary>
    /// This overload ignores CompensatePlaybackTiming: compensation is on only when the given mode
    /// is Accurate.
    /// </summary>
    public PlaybackOptions ToPlaybackOptions(PlaybackTimingMode timingMode) =>
        new(RepeatPlaybackCount, PlaybackSpeedMultiplier, timingMode == PlaybackTimingMode.Accurate);

    public AiPlanningOptions ToAiPlanningOptions() => new(AiFeaturesEnabled, AiModel);

    public AppSettings RememberScriptPath(string? scriptPath, int maxRecentScripts = 10)
    {
        // A null or blank path returns the same instance, so LastScriptPath and the recent list
        // stay unchanged.
        if (string.IsNullOrWhiteSpace(scriptPath))
        {
            return this;
        }

        // Zero or negative limits are clamped to 1, so the new path is always kept.
        var maxCount = Math.Max(1, maxRecentScripts);
        // The new path goes first and older entries follow. Distinct keeps the first
        // case-insensitive match, so reopening "A.mcr" when the list is ["a.mcr","B.mcr"] gives
        // ["A.mcr","B.mcr"].
        var recentPaths = new[] { scriptPath }
            .Concat(RecentScriptPaths ?? Array.Empty<string>())
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(maxCount)
            .ToList();

        // The with-expression copies every other setting unchanged.
        return this with
        {
            LastScriptPath = scriptPath,
            RecentScriptPaths = recentPaths
        };
    }
}
