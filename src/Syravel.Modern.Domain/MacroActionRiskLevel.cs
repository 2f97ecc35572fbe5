/*
 * Three risk grades for macro actions, rising from Low to Risky.
 */
namespace Syravel.Modern.Domain;

public enum MacroActionRiskLevel {
    Low = 0,
    Medium = 1,
    Risky = 2,
}
