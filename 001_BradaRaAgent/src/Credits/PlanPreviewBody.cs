/*
 * Copies a chat request body and appends the pasted context and the question as text blocks to a
 * user turn, leaving the original untouched. If the last message is from the user, its content is
 * extended in the copy. Otherwise a new user message is added, and the messages array is created
 * first if it is missing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BradaRa.Agent.Credits;

/// <summary>
/// Monta o corpo do pedido da prévia: o texto colado e a pergunta entram na
/// última mensagem do usuário, ou numa mensagem nova quando a última não é dele.
/// </summary>
public static class PlanPreviewBody
{
    /// <summary>Corpo de <paramref name="body"/> pedindo a prévia de <paramref name="question"/>.</summary>
    /// <param name="body">O pedido real; é copiado, nunca alterado.</param>
    /// <param name="context">
    ///   O texto colado. Quando informado, entra como bloco antes da pergunta.
    /// </param>
    public static JsonObject With(JsonObject body, string? context, string question)
    {
        // Cópia: o corpo montado vale para o envio logo mais.
        var copy = (JsonObject)body.DeepClone();

        if (copy["messages"] is not JsonArray messages)
        {
            messages = new JsonArray();
            copy["messages"] = messages;
        }

        var prompt = new JsonArray();
        if (!string.IsNullOrWhiteSpace(context))
            prompt.Add(Text(context));
        prompt.Add(Text(question ?? string.Empty));

        if (messages.Count > 0 &&
            messages[^1] is JsonObject last &&
            (string?)last["role"] == "user")
        {
            // A plain string content becomes a single text block; any other shape is replaced by
            // an empty array, so its old value is dropped.
            var existing = last["content"] switch
            {
                JsonArray blocks => blocks,
                JsonValue value when value.TryGetValue<string>(out var text) => new JsonArray(Text(text)),
                _ => new JsonArray()
            };

            foreach (var node in prompt.ToArray())
            {
                // Each node is detached first because a JsonNode can have only one parent; adding
                // it while it still sits in prompt would throw.
                prompt.Remove(node);
                existing.Add(node);
            }

            last["content"] = existing;
            return copy;
        }

        messages.Add(new JsonObject
        {
            ["role"] = "user",
            ["content"] = prompt
        });
        return copy;
    }

    private static JsonObject Text(string text) => new()
    {
        ["type"] = "text",
        ["text"] = text
    };
}
