/*
 * Mutable record of one run: title, initiator, start time and the entries added while it runs. A
 * call to Complete sets the status and end time.
 */
using System;
using System.Collections.Generic;

namespace Syravel.Modern.Application.RunHistory;

public sealed class RunLog
{
    private readonly List<RunLogEntry> _entries = new();

    internal RunLog(string title, RunInitiator initiator, DateTimeOffset startedAt)
    {
        // Blank titles become a fixed default; other titles are trimmed.
        Title = string.IsNullOrWhiteSpace(title) ? "Untitled run" : title.Trim();
        Initiator = initiator;
        StartedAt = startedAt;
    }

    public string Title { get; }

    public RunInitiator Initiator { get; }

    public DateTimeOffset StartedAt { get; }

    public DateTimeOffset? CompletedAt { get; private set; }

    public RunLogCompletionStatus Status { get; private set; }

    /// <summary>
    /// Read-only view of the live list, so it reflects later calls to Add.
    /// </summary>
    public IReadOnlyList<RunLogEntry> Entries => _entries;

    internal void Add(RunLogEntry entry) => _entries.Add(entry);

    internal void Complete(RunLogCompletionStatus status, DateTimeOffset completedAt)
    {
        Status = status;
        CompletedAt = completedAt;
    }
}
