/*
 * The project history as stored and as shown. HistoryEvent is one line of the log: a session
 * start, a request, a reply, a tool action, an approval, the model diff, an undo, a notice or a
 * cost, told apart by Type. HistoryReport.Sessions groups the events into HistorySession and
 * HistoryRequest for the history views and the agent's summary.
 */
namespace BradaRa.Agent.History;

/// <summary>Um evento do histórico do projeto.</summary>
public sealed class HistoryEvent
{
    public DateTimeOffset Time { get; set; }

    public string Session { get; set; } = string.Empty;

    /// <summary>"session", "user", "assistant", "tool", "approval", "changes", "undo", "notice" ou "cost".</summary>
    public string Type { get; set; } = string.Empty;

    public string? RequestId { get; set; }

    public string? Text { get; set; }

    public string? DocumentTitle { get; set; }

    public string? Model { get; set; }

    public List<string>? Attachments { get; set; }

    public long? CostCents { get; set; }

    public string? Tool { get; set; }

    public string? Title { get; set; }

    public bool? Ok { get; set; }

    /// <summary>Decisão de uma aprovação ("aprovado", "rejeitado").</summary>
    public string? Decision { get; set; }

    /// <summary>Criados por categoria.</summary>
    public Dictionary<string, int>? Added { get; set; }

    /// <summary>Alterados por categoria.</summary>
    public Dictionary<string, int>? Modified { get; set; }

    public int? Deleted { get; set; }

    public List<long>? AddedIds { get; set; }

    public List<long>? ModifiedIds { get; set; }
}

/// <summary>Uma sessão do assistente no projeto.</summary>
public sealed class HistorySession
{
    public string Id { get; set; } = string.Empty;

    public DateTimeOffset Start { get; set; }

    public string? DocumentTitle { get; set; }

    public string? Model { get; set; }

    public List<HistoryRequest> Requests { get; } = new();

    public List<HistoryEvent> Notices { get; } = new();
}

/// <summary>Um pedido da pessoa e tudo o que aconteceu por causa dele.</summary>
public sealed class HistoryRequest
{
    public string Id { get; set; } = string.Empty;

    public DateTimeOffset Time { get; set; }

    public string Session { get; set; } = string.Empty;

    public string UserText { get; set; } = string.Empty;

    public List<string> Attachments { get; } = new();

    public List<string> AssistantTexts { get; } = new();

    public List<HistoryEvent> Actions { get; } = new();

    public List<HistoryEvent> Approvals { get; } = new();

    public HistoryEvent? Changes { get; set; }

    public HistoryEvent? Undo { get; set; }

    public bool Undone => Undo != null;

    public long? CostCents { get; set; }
}
