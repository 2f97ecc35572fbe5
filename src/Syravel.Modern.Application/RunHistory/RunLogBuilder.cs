/*
 * Creates run logs and appends audit entries, passing every title and detail through the redactor
 * before it is stored. Start returns the RunLog that the Record methods and Complete then take.
 * Approval and check entries get the current UTC time and zero duration, while action entries use
 * the caller's timing.
 */
using System;

namespace Syravel.Modern.Application.RunHistory;

public sealed class RunLogBuilder {
	private readonly RunLogRedactor _redactor;

	public RunLogBuilder(RunLogRedactor redactor) {
		// A redactor is required because every recorded string goes through it.
		_redactor = redactor ?? throw new ArgumentNullException(nameof(redactor));
	}

	public RunLog Start(string title, RunInitiator initiator) {
		return new RunLog(
			_redactor.Redact(title),
			initiator,
			DateTimeOffset.UtcNow);
	}

	public void RecordAction(
		RunLog run,
		Syravel.Modern.Domain.MacroAction action,
		DateTimeOffset startedAt,
		TimeSpan duration,
		RunLogEntryStatus status,
		string detail) {
		ArgumentNullException.ThrowIfNull(run);
		run.Add(new RunLogEntry(
			RunLogEntryKind.Action,
			startedAt,
			duration,
			status,
			action.Type,
			_redactor.Redact(detail)));
	}

	public void RecordApproval(RunLog run, string detail, bool approved) {
		ArgumentNullException.ThrowIfNull(run);
		// The flag becomes Approved or Rejected, and the action type stays null because no macro
		// action is involved.
		run.Add(new RunLogEntry(
			RunLogEntryKind.Approval,
			DateTimeOffset.UtcNow,
			TimeSpan.Zero,
			approved ? RunLogEntryStatus.Approved : RunLogEntryStatus.Denied,
			null,
			_redactor.Redact(detail)));
	}

	public void RecordCheck(RunLog run, string detail, RunLogEntryStatus status) {
		ArgumentNullException.ThrowIfNull(run);
		run.Add(new RunLogEntry(
			RunLogEntryKind.Check,
			DateTimeOffset.UtcNow,
			TimeSpan.Zero,
			status,
			null,
			_redactor.Redact(detail)));
	}

	public void Complete(RunLog run, RunLogCompletionStatus status) {
		ArgumentNullException.ThrowIfNull(run);
		run.Complete(status, DateTimeOffset.UtcNow);
	}
}
