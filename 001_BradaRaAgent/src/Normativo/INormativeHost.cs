/*
 * Lists what the normative module needs from the host program. This covers reading and writing a
 * project's binding, the document's key and friendly name, and mapping candidates. It also covers
 * extracting a model snapshot for SubmitAsync, locating elements, applying corrections, and
 * watching for changes. Calls name the project by its key, and WatchChanges returns a handle whose
 * disposal stops the watch.
 */
using BradaRa.Normativo;

namespace BradaRa.Agent.Normativo;

/// <summary>
/// O que o modulo normativo precisa do programa hospedeiro.
/// </summary>
public interface INormativeHost
{
    /// <summary>
    /// Name of the host program, which can be passed as hostApp to
    /// INormativeApi.SuggestMappingAsync.
    /// </summary>
    string HostApp { get; }

    /// <summary>Vinculo deste projeto.</summary>
    Task<ProjectBinding?> ReadBindingAsync(string projectKey, CancellationToken cancellationToken);

    /// <summary>
    /// Returns a ProjectBinding, so callers get the stored binding back from the call.
    /// </summary>
    Task<ProjectBinding> WriteBindingAsync(string projectKey, ProjectBinding binding, CancellationToken cancellationToken);

    /// <summary>Caminho do arquivo e identificador do documento.</summary>
    Task<(string PathName, string DocumentId)> DocumentIdentityAsync(string projectKey, CancellationToken cancellationToken);

    /// <summary>Candidatos de mapeamento.</summary>
    Task<MappingCandidates> ListCandidatesAsync(string projectKey, CancellationToken cancellationToken);

    /// <summary>Extrai o snapshot local do modelo.</summary>
    Task<ModelSnapshot> ExtractAsync(string projectKey, string moduleProjectId, ExtractionMapping mapping,
        CancellationToken cancellationToken);

    /// <summary>Localiza os elementos no modelo do projeto.</summary>
    Task<string> LocateAsync(string projectKey, IReadOnlyCollection<string> elementIds);

    /// <summary>Aplica a proposta de correcao no host.</summary>
    Task<CorrectionOutcome> ApplyCorrectionAsync(string projectKey, CorrectionProposal proposal, string option,
        CancellationToken cancellationToken);

    /// <summary>Avisa quando o projeto muda.</summary>
    IDisposable WatchChanges(string projectKey, Action changed);
}
