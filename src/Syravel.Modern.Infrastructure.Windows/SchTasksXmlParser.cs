using Syravel.Modern.Application.Scheduling;

namespace Syravel.Modern.Infrastructure.Windows;

/// <summary>Enriches CSV scheduler rows with data from matching Task Scheduler XML definitions.</summary>
public static class SchTasksXmlParser
{
    public static ScheduledTaskInfo Enrich(ScheduledTaskInfo task, string xml)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (string.IsNullOrWhiteSpace(xml))
        {
            return task;
        }

        return SchTasksXmlTaskDocument.TryParse(xml, out var document)
            ? document.Enrich(task)
            : task;
    }
}
