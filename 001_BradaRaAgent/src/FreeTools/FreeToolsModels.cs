/*
 * Defines the free project tools: access states, the supported host programs, the tool
 * identifiers, and the host interface that runs diagnosis, summary, room listing and cleanup on a
 * project named by its key.
 */
namespace BradaRa.Agent.FreeTools;

public enum FreeAccessState { SignIn, Renew, ConfirmEmail, Unlocked }

public enum FreeHostKind { Revit, AutoCad, SketchUp }

/// <summary>Identificadores das ferramentas.</summary>
public static class FreeToolIds
{
    public const string Diagnosis = "diagnostico";
    public const string Cleanup = "limpeza";
    public const string Summary = "resumo";
    public const string Rooms = "ambientes";
    public const string Normative = "normas";
}

public interface IFreeToolsHost
{
    FreeHostKind Kind { get; }

    Task<string> DiagnoseAsync(string projectKey, CancellationToken cancellationToken);

    Task<string> SummaryAsync(string projectKey, CancellationToken cancellationToken);

    Task<IReadOnlyList<RoomFact>> RoomsAsync(string projectKey, CancellationToken cancellationToken);

    /// <summary>
    /// expectedRevision has the same type as the result of RevisionAsync, so a caller can pass a
    /// value read from it.
    /// </summary>
    Task<string> CleanAsync(string projectKey, IReadOnlyList<string> actions, long expectedRevision,
        CancellationToken cancellationToken);

    /// <summary>
    /// Returns the project's current revision number.
    /// </summary>
    Task<long> RevisionAsync(string projectKey, CancellationToken cancellationToken);
}

/// <summary>Nivel de uma observacao.</summary>
public enum ItemLevel { Ok, Info, Attention, Problem }
