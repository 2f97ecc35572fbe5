/*
 * Captured outcome of one process run: a nullable exit code, a timeout flag and both output
 * streams.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public sealed record CommandResult(
    int? ExitCode,
    bool TimedOut,
    string StandardOutput,
    string StandardError);
