/*
 * Builds a plain-text diagnostic report in a fixed order: a header with the creation time, app
 * version and runtime facts, then settings, scripts and a redacted tail of the log file. Build
 * checks the request and passes one shared StringBuilder to each Append helper in turn, so the
 * order of the sections follows the order of the calls. Script paths are cut down to file names,
 * and hotkeys are reported only as configured or not. Every log line and every read-error message
 * goes through the shared redactor before it is written.
 */
using System.Globalization;
using System.Text;
using Syravel.Modern.Application.RunHistory;
using Syravel.Modern.Application.Settings;

namespace Syravel.Modern.Application.Diagnostics;

public static class DiagnosticReportBuilder
{
    /// <summary>
    /// The class is static, so one redactor instance serves every call. It handles both log lines
    /// and read-failure messages.
    /// </summary>
    private static readonly RunLogRedactor LogRedactor = new();

    public static string Build(DiagnosticReportRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Settings);

        var builder = new StringBuilder();
        builder.AppendLine("Syravel Modern Diagnostic Report");
        builder.AppendLine("==================================");
        // The round-trip "O" format under the invariant culture keeps the timestamp text the same
        // whatever the user's locale.
        builder.AppendLine(CultureInfo.InvariantCulture, $"Created: {request.CreatedAt:O}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Version: {DefaultIfBlank(request.AppVersion, "unknown")}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"OS: {Environment.OSVersion}");
        builder.AppendLine(CultureInfo.InvariantCulture, $".NET: {Environment.Version}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"64-bit process: {Environment.Is64BitProcess}");
        builder.AppendLine();

        AppendSettings(builder, request.Settings);
        AppendRecentScripts(builder, request.Settings);
        AppendLogTail(builder, request.LogFilePath, request.MaxLogLines);

        return builder.ToString();
    }

    private static void AppendSettings(StringBuilder builder, AppSettings settings)
    {
        builder.AppendLine("Settings");
        builder.AppendLine("--------");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Repeat playback count: {settings.RepeatPlaybackCount}");
        // This value is derived, not stored: a repeat count of 0 or any negative value is reported
        // as running until stopped, so a count of 0 prints "True".
        builder.AppendLine(CultureInfo.InvariantCulture, $"Run playback until stopped: {settings.RepeatPlaybackCount <= 0}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Playback speed multiplier: {settings.PlaybackSpeedMultiplier}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Use high-resolution timer: {settings.UseHighResolutionTimer}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Playback start delay seconds: {settings.PlaybackStartDelaySeconds}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Hide while playing: {settings.HideWhilePlaying}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Minimize other windows before playback: {settings.MinimizeOtherWindowsBeforePlayback}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Recording start delay seconds: {settings.RecordingStartDelaySeconds}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Hide while recording: {settings.HideWhileRecording}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Record mouse moves: {settings.RecordMouseMoves}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Suppress keyboard repeat while recording: {settings.SuppressKeyboardRepeatWhileRecording}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Mouse move recording precision: {settings.MouseMoveRecordingPrecision}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"AI features enabled: {settings.AiFeaturesEnabled}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"AI model: {DefaultIfBlank(settings.AiModel, "not configured")}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Automatic update checks: {settings.AutomaticallyCheckForUpdates}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Update channel: {(settings.ReceivePreviewUpdates ? "preview" : "stable")}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Last update check: {settings.LastUpdateCheckUtc?.ToString("O", CultureInfo.InvariantCulture) ?? "never"}");
        // Only whether a hotkey exists is written, never the key text. Blank or whitespace values
        // count as not configured.
        builder.AppendLine(CultureInfo.InvariantCulture, $"Start recording hotkey configured: {!string.IsNullOrWhiteSpace(settings.StartRecordingHotKey)}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Stop recording hotkey configured: {!string.IsNullOrWhiteSpace(settings.StopRecordingHotKey)}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Start playback hotkey configured: {!string.IsNullOrWhiteSpace(settings.StartPlaybackHotKey)}");
        builder.AppendLine(CultureInfo.InvariantCulture, $"Stop playback hotkey configured: {!string.IsNullOrWhiteSpace(settings.StopPlaybackHotKey)}");
        builder.AppendLine();
    }

    private static void AppendRecentScripts(StringBuilder builder, AppSettings settings)
    {
        // A null list becomes empty, and blank entries are dropped before counting, so the count
        // and the numbering cover only real paths. For example, ["C:\\m\\a.mcr", "  ", "b.mcr"]
        // gives a count of 2, listed as "1. a.mcr" and "2. b.mcr".
        var recentScripts = settings.RecentScriptPaths?
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToList() ?? [];

        builder.AppendLine("Scripts");
        builder.AppendLine("-------");
        builder.AppendLine("Last script: " + FormatScriptPath(settings.LastScriptPath));
        builder.AppendLine(CultureInfo.InvariantCulture, $"Recent scripts: {recentScripts.Count}");

        for (var index = 0; index < recentScripts.Count; index++)
            builder.AppendLine(CultureInfo.InvariantCulture, $"{index + 1}. {FormatScriptPath(recentScripts[index])}");

        builder.AppendLine();
    }

    private static void AppendLogTail(StringBuilder builder, string? logFilePath, int maxLogLines)
    {
        builder.AppendLine("Log Tail");
        builder.AppendLine("--------");

        // A missing path and a missing file share one message, and this check runs before the try,
        // so neither case ever attempts a read.
        if (string.IsNullOrWhiteSpace(logFilePath) || !File.Exists(logFilePath))
        {
            builder.AppendLine("No log file found.");
            return;
        }

        try
        {
            // The requested count is clamped to 1..500, so 0 or a negative value still shows the
            // last line and 10000 shows at most 500. ReadLines streams the file, so only the
            // trailing lines are kept in memory.
            var lines = File.ReadLines(logFilePath)
                .TakeLast(Math.Clamp(maxLogLines, 1, 500))
                .ToList();
            // Because the clamp always asks for at least one line, this branch is reached only
            // when the file has no lines at all.
            if (lines.Count == 0)
            {
                builder.AppendLine("Log file is empty.");
                return;
            }

            foreach (var line in lines)
                builder.AppendLine(LogRedactor.Redact(line));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught and reported in the report; any other exception
            // propagates out of Build. The exception message is also redacted before it is
            // written.
            builder.AppendLine("Could not read log file: " + LogRedactor.Redact(exception.Message));
        }
    }

    /// <summary>
    /// For example, "C:\\scripts\\" ends in a separator, so GetFileName returns an empty string and
    /// the result is "(unnamed)".
    /// </summary>
    private static string FormatScriptPath(string? scriptPath)
    {
        if (string.IsNullOrWhiteSpace(scriptPath))
            return "(none)";

        var fileName = Path.GetFileName(scriptPath);
        return string.IsNullOrWhiteSpace(fileName) ? "(unnamed)" : fileName;
    }

    private static string DefaultIfBlank(string? value, string defaultValue)
    {
        return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
    }
}
