/*
 * Immutable description of one process launch: executable, argument string, working directory and
 * time limit.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public sealed record CommandRequest(
    string FileName,
    string Arguments,
    string WorkingDirectory,
    TimeSpan Timeout);
