/*
 * Turns a run snapshot into the display strings for one table row. Timestamps are shown in local
 * time, and the initiator and status go through a localizer. The row also holds the entry count
 * and a summary built from the first non-blank detail.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Syravel.Modern.Application.RunHistory;

public sealed record RunLogDisplayRow(
	string Started,
	string Initiator,
	string Status,
	string Title,
	string Entries,
	string Completed,
	string Summary) {
	public static RunLogDisplayRow FromSnapshot(
		RunLogSnapshot snapshot,
		CultureInfo culture,
		Func<string, string>? localize = null) {
		// Without a localizer, enum keys lose their prefix, so "RunInitiator.X" shows as "X", and
		// any other key, such as the summary format, is returned unchanged.
		string Localize(string key) {
			if (localize is not null) {
				return localize(key);
			}
			if (key.StartsWith("RunInitiator.", StringComparison.Ordinal)) {
				return key["RunInitiator.".Length..];
			}
			if (key.StartsWith("RunLogCompletionStatus.", StringComparison.Ordinal)) {
				return key["RunLogCompletionStatus.".Length..];
			}
			return key;
		}

		ArgumentNullException.ThrowIfNull(snapshot);
		ArgumentNullException.ThrowIfNull(culture);
		// If the first non-blank detail is "Opened file" and there are 3 entries, the summary
		// reads "Opened file (3 entries)"; if no entry has a detail, the localized fallback text
		// is used instead.
		var firstDetail = snapshot.Entries
			.FirstOrDefault(entry => !string.IsNullOrWhiteSpace(entry.Detail))?.Detail
			?? Localize("No audit entries");
		var entryCount = snapshot.Entries.Count;
		return new RunLogDisplayRow(
			FormatTimestamp(snapshot.StartedAt, culture),
			Localize($"RunInitiator.{snapshot.Initiator}"),
			Localize($"RunLogCompletionStatus.{snapshot.Status}"),
			snapshot.Title,
			entryCount.ToString(culture),
			snapshot.CompletedAt is null ? string.Empty : FormatTimestamp(snapshot.CompletedAt.Value, culture),
			string.Format(culture, Localize("{0} ({1} entries)"), firstDetail, entryCount));
	}

	private static string FormatTimestamp(DateTimeOffset timestamp, CultureInfo culture)
		=> timestamp.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", culture);
}
