/*
 * Declares one parameterless query that reports an idle duration as a TimeSpan.
 */
namespace Syravel.Modern.Infrastructure.Windows;

public interface IIdleTimeProvider
{
    TimeSpan GetIdleTime();
}
