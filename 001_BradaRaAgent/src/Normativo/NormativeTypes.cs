/*
 * States of the normative module's project binding and of the user's consent record.
 */
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

// Estado do vinculo do modulo normativo.
public enum BindingState
{
    /// <summary>Nunca houve vinculo com o Normativo.</summary>
    NotActivated,

    /// <summary>Vinculo ativo e confirmado.</summary>
    Ready,

    /// <summary>O vinculo precisa de confirmacao.</summary>
    NeedsConfirmation,
}

/// <summary>
/// Whether this user has a consent on record and whether it is up to date.
/// </summary>
public enum ConsentStatus
{
    /// <summary>Nenhum aceite registrado para este usuario ainda.</summary>
    None,

    /// <summary>
    /// A consent is recorded and up to date.
    /// </summary>
    Current,
    /// <summary>
    /// A consent is recorded but out of date.
    /// </summary>
    Outdated,
}
