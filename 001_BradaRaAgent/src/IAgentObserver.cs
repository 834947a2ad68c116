/*
 * Receives the agent's callbacks during a turn: assistant text, progress notes, tool start and
 * finish with elapsed seconds, usage, notices, and an awaited yes-or-no approval.
 */
namespace BradaRa.Agent;

public interface IAgentObserver
{
    void OnAssistantText(string text);
    void OnProgressNote(string text);
    void OnToolStarted(string toolUseId, string toolName, string inputJson);
    void OnToolFinished(string toolUseId, string toolName, ToolOutcome outcome, double seconds);
    void OnUsage(TurnUsage usage);
    void OnNotice(string text, bool isError);
    Task<bool> RequestApprovalAsync(ApprovalRequest request, CancellationToken cancellationToken);
}
