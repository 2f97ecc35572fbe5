/*
 * Lists severity levels for content findings, ordered from notice to high risk.
 */
namespace Syravel.Modern.Application.Inspection;

public enum AutomationContentFindingSeverity
{
    Notice,
    Warning,
    HighRisk,
}
