/*
 * Describes one group of elements flagged by a structural cleanup pass over the open model: its
 * action, title, optional total, sample entries and a note, with the text fields defaulting to
 * empty.
 */
using System.Collections.Concurrent;

namespace BradaRa.Agent.FreeTools;

/// <summary>
/// Um grupo de elementos apontado pela limpeza estrutural do modelo aberto.
/// </summary>
public sealed class CleanupCandidate
{
    public string Action { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public long? Count { get; set; }                        // total do grupo
    public List<string> Examples { get; set; } = [];
    public string Note { get; set; } = string.Empty;
}
