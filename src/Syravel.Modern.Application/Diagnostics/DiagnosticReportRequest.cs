/*
 * Inputs for a diagnostic report: settings, version, log path, creation time, and a log-line cap
 * defaulting to 80.
 */
using System;
using Syravel.Modern.Application.Settings;

namespace Syravel.Modern.Application.Diagnostics;

public sealed record DiagnosticReportRequest(
    AppSettings Settings,
    string AppVersion,
    string LogFilePath,
    DateTimeOffset CreatedAt,
    int MaxLogLines = 80);
