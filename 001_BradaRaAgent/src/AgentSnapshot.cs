/*
 * Serializable record of a task session. Counters and level are plain values, while history and
 * pending state stay as raw JSON elements, so they round-trip with no typed model.
 */
using System.Text.Json;

namespace BradaRa.Agent;

/// <summary>
/// Versão serializável do estado de uma sessão de tarefa, para reidratar o histórico e a tarefa depois.
/// </summary>
public sealed class AgentSnapshot
{
    public int Version { get; set; } = 1;

    public Guid? TaskId { get; set; }

    public string Level { get; set; } = "auto";

    public int TaskSteps { get; set; }

    public int ImagesInHistory { get; set; }

    /// <summary>Histórico de mensagens da conversa.</summary>
    public JsonElement History { get; set; }

    /// <summary>Pendência da sessão (ou o objeto JSON null).</summary>
    public JsonElement Pending { get; set; }
}
