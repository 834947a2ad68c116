/*
 * Names the problems the normative module can report, from being disabled to having no connection.
 */
namespace BradaRa.Agent.Normativo;

/// <summary>
/// Problemas do modulo normativo.
/// </summary>
public enum ModuleProblem
{
    Disabled,
    NeedsConfirmation,
    ConsentRequired,
    ProjectChanged,
    InvalidOption,
    NoConnection,
}
