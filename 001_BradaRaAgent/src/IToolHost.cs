/*
 * Exposes tool definitions, an optional approval request for each call, and execution of a named
 * tool with JSON input that produces a ToolOutcome.
 */
using System.Text.Json;

namespace BradaRa.Agent;

public interface IToolHost
{
    IReadOnlyList<ToolDefinition> Definitions { get; }

    Task<ApprovalRequest?> GetApprovalRequestAsync(string toolName, JsonElement input, CancellationToken cancellationToken);

    Task<ToolOutcome> ExecuteAsync(string toolName, JsonElement input, CancellationToken cancellationToken);
}
