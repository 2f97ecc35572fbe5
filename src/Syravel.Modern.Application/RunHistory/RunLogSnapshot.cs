/*
 * Immutable copy of a run log for storage and display; FromRunLog copies every field and entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Syravel.Modern.Application.RunHistory;

public sealed record RunLogSnapshot(
	string Title,
	RunInitiator Initiator,
	DateTimeOffset StartedAt,
	DateTimeOffset? CompletedAt,
	RunLogCompletionStatus Status,
	IReadOnlyList<RunLogEntrySnapshot> Entries) {
	public static RunLogSnapshot FromRunLog(RunLog log) {
		ArgumentNullException.ThrowIfNull(log);
		return new(log.Title, log.Initiator, log.StartedAt, log.CompletedAt, log.Status,
			log.Entries.Select(RunLogEntrySnapshot.FromEntry).ToList());
	}
}
