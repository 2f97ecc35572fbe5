/*
 * Mirrors a log entry field for field; FromEntry copies every value unchanged, so Detail keeps the
 * redaction applied when the entry was recorded.
 */
using System;

namespace Syravel.Modern.Application.RunHistory;

public sealed record RunLogEntrySnapshot(
	RunLogEntryKind Kind,
	DateTimeOffset StartedAt,
	TimeSpan Duration,
	RunLogEntryStatus Status,
	Syravel.Modern.Domain.MacroActionType? ActionType,
	string Detail) {
	public static RunLogEntrySnapshot FromEntry(RunLogEntry entry)
		=> new(entry.Kind, entry.StartedAt, entry.Duration, entry.Status, entry.ActionType, entry.Detail);
}
