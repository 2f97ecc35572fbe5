/*
 * Finds one on-screen control or window that fits a workflow target's selectors and returns the
 * screen point at its centre. TryResolve turns the AutomationId, Name and ControlType selectors
 * into one UI Automation condition. It then narrows the search to top-level windows by process
 * name and window title, and searches those roots lazily. It accepts exactly one hit and reads
 * that element's bounding rectangle. It returns null when there are no selectors, no hit, the
 * element has vanished or the element has zero size. It throws WorkflowExecutionException for an
 * unknown control type or for an ambiguous match.
 */
using System.Diagnostics;
using System.Windows.Automation;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Infrastructure.Windows;

internal sealed class WindowsUiAutomationTargetResolver
{
    public WorkflowTargetResolution? TryResolve(WorkflowTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);

        // With every selector blank there is nothing to search for, so the result is no resolution
        // rather than the whole desktop.
        if (string.IsNullOrWhiteSpace(target.AutomationId) &&
            string.IsNullOrWhiteSpace(target.Name) &&
            string.IsNullOrWhiteSpace(target.ControlType) &&
            string.IsNullOrWhiteSpace(target.ProcessName) &&
            string.IsNullOrWhiteSpace(target.WindowTitle))
        {
            return null;
        }

        var condition = BuildCondition(target);
        if (condition is null)
        {
            return null;
        }

        AutomationElement? match;
        try
        {
            // FindMatches is an iterator, so the UI Automation calls actually run inside
            // SelectUniqueMatch. That is why a window closing mid-search is caught here.
            // Enumeration stops at the second hit.
            match = SelectUniqueMatch(FindMatches(FindRoots(target), condition));
        }
        catch (ElementNotAvailableException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }

        if (match is null)
        {
            return null;
        }

        try
        {
            var bounds = ReadBounds(match);
            // Zero-sized or negative rectangles cannot be clicked, so they count as unresolved
            // rather than giving a bogus point.
            if (bounds is null || bounds.Value.Width <= 0 || bounds.Value.Height <= 0)
            {
                return null;
            }

            // Centre rounded half-to-even: Left 100, Width 49 gives 124.5, which becomes 124. A
            // centre beyond int range throws OverflowException, which neither catch handles.
            var x = checked((int)Math.Round(bounds.Value.Left + (bounds.Value.Width / 2)));
            var y = checked((int)Math.Round(bounds.Value.Top + (bounds.Value.Height / 2)));
            return new WorkflowTargetResolution(
                x,
                y,
                WorkflowTargetResolutionMethod.UiAutomation,
                1.0,
                Describe(match));
        }
        catch (ElementNotAvailableException)
        {
            return null;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// ANDs every non-blank property selector. For example, AutomationId plus ControlType "button"
    /// gives an AndCondition of two. With none set it returns TrueCondition, which FindMatches
    /// treats as "each root is itself the match".
    /// </summary>
    private static Condition? BuildCondition(WorkflowTarget target)
    {
        var conditions = new List<Condition>();
        if (!string.IsNullOrWhiteSpace(target.AutomationId))
        {
            conditions.Add(new PropertyCondition(AutomationElement.AutomationIdProperty, target.AutomationId));
        }

        if (!string.IsNullOrWhiteSpace(target.Name))
        {
            conditions.Add(new PropertyCondition(AutomationElement.NameProperty, target.Name));
        }

        if (!string.IsNullOrWhiteSpace(target.ControlType))
        {
            var controlType = ParseControlType(target.ControlType);
            if (controlType is null)
            {
                // Unlike the other failures this throws instead of returning null, and TryResolve
                // does not catch it, so a mistyped control type surfaces to the caller.
                throw new WorkflowExecutionException($"The UI Automation control type '{target.ControlType.Trim()}' is not supported.");
            }

            conditions.Add(new PropertyCondition(AutomationElement.ControlTypeProperty, controlType));
        }

        return conditions.Count switch
        {
            0 => Condition.TrueCondition,
            1 => conditions[0],
            _ => new AndCondition(conditions.ToArray())
        };
    }

    /// <summary>
    /// ProcessName takes precedence and is combined with an optional title filter. A title alone
    /// filters desktop children. With neither set, the whole desktop root is searched. An empty
    /// list means nothing can match.
    /// </summary>
    private static IReadOnlyList<AutomationElement> FindRoots(WorkflowTarget target)
    {
        var roots = new List<AutomationElement>();
        if (!string.IsNullOrWhiteSpace(target.ProcessName))
        {
            // Accepts a bare name or a path: a value such as "C:\Apps\notepad.exe" becomes
            // "notepad", the form GetProcessesByName expects.
            var processName = Path.GetFileNameWithoutExtension(target.ProcessName.Trim());
            if (string.IsNullOrWhiteSpace(processName))
            {
                return roots;
            }

            var processIds = new HashSet<int>();
            foreach (var process in Process.GetProcessesByName(processName))
            {
                // Only the Id is needed, so each Process handle is disposed right away.
                using (process)
                {
                    processIds.Add(process.Id);
                }
            }

            if (processIds.Count == 0)
            {
                return roots;
            }

            // Only direct children of the desktop, i.e. top-level windows, are tested against the
            // process and title.
            foreach (AutomationElement root in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                if (ProcessMatches(root, processIds) && WindowTitleMatches(root, target.WindowTitle))
                {
                    roots.Add(root);
                }
            }

            return roots;
        }

        if (!string.IsNullOrWhiteSpace(target.WindowTitle))
        {
            foreach (AutomationElement root in AutomationElement.RootElement.FindAll(TreeScope.Children, Condition.TrueCondition))
            {
                if (WindowTitleMatches(root, target.WindowTitle))
                {
                    roots.Add(root);
                }
            }

            return roots;
        }

        roots.Add(AutomationElement.RootElement);
        return roots;
    }

    private static bool ProcessMatches(AutomationElement element, IReadOnlySet<int> processIds)
    {
        // The property arrives boxed, so any non-int value counts as no match.
        var value = element.GetCurrentPropertyValue(AutomationElement.ProcessIdProperty);
        return value is int processId && processIds.Contains(processId);
    }

    /// <summary>
    /// For a specific condition, each root is tested itself and then searched below. This is needed
    /// because TreeScope.Descendants excludes the root element. With only process or title
    /// selectors, a process owning two top-level windows yields two matches, and the caller reports
    /// them as ambiguous.
    /// </summary>
    private static IEnumerable<AutomationElement> FindMatches(IReadOnlyList<AutomationElement> roots, Condition condition)
    {
        foreach (var root in roots)
        {
            if (ReferenceEquals(condition, Condition.TrueCondition))
            {
                yield return root;
                continue;
            }

            if (Matches(root, condition))
            {
                yield return root;
            }

            var matches = root.FindAll(TreeScope.Descendants, condition);
            foreach (AutomationElement match in matches)
            {
                yield return match;
            }
        }
    }

    /// <summary>
    /// Reads at most two items: none gives null, one gives that item, and a second throws, so a
    /// large search is never fully enumerated.
    /// </summary>
    internal static T? SelectUniqueMatch<T>(IEnumerable<T> candidates)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(candidates);

        using var iterator = candidates.GetEnumerator();
        if (!iterator.MoveNext())
        {
            return null;
        }

        var first = iterator.Current;
        if (iterator.MoveNext())
        {
            throw new WorkflowExecutionException("The UI Automation target matched multiple windows or controls. Refine its process, window, or control selector.");
        }

        return first;
    }

    /// <summary>
    /// Blank titles match everything. Otherwise this is a case-insensitive substring test, so
    /// "notepad" matches "Untitled - Notepad".
    /// </summary>
    private static bool WindowTitleMatches(AutomationElement element, string windowTitle)
    {
        return string.IsNullOrWhiteSpace(windowTitle) ||
               GetStringProperty(element, AutomationElement.NameProperty)
                   .Contains(windowTitle, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Matches(AutomationElement element, Condition condition)
    {
        // TreeScope.Element makes FindFirst test only the element itself against the condition.
        return ReferenceEquals(condition, Condition.TrueCondition) ||
               element.FindFirst(TreeScope.Element, condition) is not null;
    }

    private static string Describe(AutomationElement element)
    {
        // A null property value falls back to "Control". A missing name or id shows as empty text.
        var controlType = element.GetCurrentPropertyValue(AutomationElement.ControlTypeProperty)?.ToString() ?? "Control";
        var name = GetStringProperty(element, AutomationElement.NameProperty);
        var automationId = GetStringProperty(element, AutomationElement.AutomationIdProperty);
        return $"UI Automation: {controlType} '{name}' ({automationId})";
    }

    private static string GetStringProperty(AutomationElement element, AutomationProperty property)
    {
        // Any non-string value, such as the sentinel UI Automation returns for an unsupported
        // property, becomes an empty string.
        return element.GetCurrentPropertyValue(property) as string ?? string.Empty;
    }

    /// <summary>
    /// The rectangle is read by property name through reflection, so any object exposing double
    /// Left, Top, Width and Height works.
    /// </summary>
    private static UiBounds? ReadBounds(AutomationElement element)
    {
        var value = element.GetCurrentPropertyValue(AutomationElement.BoundingRectangleProperty);
        if (value is null)
        {
            return null;
        }

        var type = value.GetType();
        return new UiBounds(
            ReadDouble(type, value, nameof(UiBounds.Left)),
            ReadDouble(type, value, nameof(UiBounds.Top)),
            ReadDouble(type, value, nameof(UiBounds.Width)),
            ReadDouble(type, value, nameof(UiBounds.Height)));
    }

    private static double ReadDouble(Type type, object value, string propertyName)
    {
        // A missing or non-double property reads as 0. For Width or Height that makes TryResolve
        // reject the element.
        return type.GetProperty(propertyName)?.GetValue(value) is double number
            ? number
            : 0;
    }

    /// <summary>
    /// Trimmed, case-insensitive, and accepting spaced or joined forms: " Text Box " becomes "text
    /// box", which maps to Edit. Anything else gives null.
    /// </summary>
    private static ControlType? ParseControlType(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "button" => ControlType.Button,
            "calendar" => ControlType.Calendar,
            "checkbox" or "check box" => ControlType.CheckBox,
            "combobox" or "combo box" => ControlType.ComboBox,
            "dataitem" or "data item" => ControlType.DataItem,
            "document" => ControlType.Document,
            "edit" or "textbox" or "text box" => ControlType.Edit,
            "hyperlink" => ControlType.Hyperlink,
            "list" => ControlType.List,
            "listitem" or "list item" => ControlType.ListItem,
            "menuitem" or "menu item" => ControlType.MenuItem,
            "pane" => ControlType.Pane,
            "radio" or "radiobutton" or "radio button" => ControlType.RadioButton,
            "tabitem" or "tab item" => ControlType.TabItem,
            "text" => ControlType.Text,
            "treeitem" or "tree item" => ControlType.TreeItem,
            "window" => ControlType.Window,
            _ => null
        };
    }

    private readonly record struct UiBounds(double Left, double Top, double Width, double Height);
}
