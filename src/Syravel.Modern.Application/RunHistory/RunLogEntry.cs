/*
 * One audit step; the builder sets ActionType only for action entries and stores Detail already
 * redacted.
 */
using System;

namespace Syravel.Modern.Application.RunHistory;

public sealed record RunLogEntry(
	RunLogEntryKind Kind,
	DateTimeOffset StartedAt,
	TimeSpan Duration,
	RunLogEntryStatus Status,
	Syravel.Modern.Domain.MacroActionType? ActionType,
	string Detail);
