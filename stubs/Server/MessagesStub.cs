/*
 * Local stand-in for the Anthropic Messages API and the account/credits/purchase server, for
 * development and tests. This file is the Messages API half, served under the account proxy
 * prefix: POST {prefix}/v1/messages (JSON, or SSE when "stream": true) and
 * the Files API ({prefix}/v1/files). The SDK's ?beta=true
 * query is accepted and ignored. Replies are computed from the request, never canned:
 *  - last user message holds tool_result blocks -> text "Resultado: " + the results, end_turn;
 *  - its last text names a request tool (whole word) -> tool_use for that tool, with input read
 *    from prop=value / "prop": value in the text (required props missing get a default), tool_use;
 *  - otherwise -> text "Você pediu: " + that text, end_turn.
 * Usage tokens are chars/4 of request and answer. A request carrying the credit task header is
 * refused with 402 saldo_insuficiente unless the account knows the task and has balance.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace BradaRa.StubServer;

internal static class MessagesStub
{
    public const string TaskHeader = "x-meldatra-tarefa";

    public static void Map(WebApplication app, string prefix, AccountState state)
    {
        var files = new ConcurrentDictionary<string, JsonObject>();   // uploaded file metadata by id
        var v1 = app.MapGroup(prefix + "/v1").AddEndpointFilter(async (ctx, next) =>
            StubServer.Token(ctx.HttpContext.Request) is null
                ? Error(401, "authentication_error", "Missing bearer token or x-api-key.")
                : await next(ctx));

        v1.MapPost("/messages", async (HttpContext ctx) =>
        {
            var raw = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            JsonObject? req = null;
            try { req = JsonNode.Parse(raw) as JsonObject; } catch (JsonException) { }
            if (req is null) return Error(400, "invalid_request_error", "Body is not a JSON object.");
            if (Validate(req) is { } problem) return Error(400, "invalid_request_error", problem);

            void Set(string name, long cents) => ctx.Response.Headers["x-meldatra-" + name] = cents.ToString(CultureInfo.InvariantCulture);
            Guid? task = null;
            if (ctx.Request.Headers.TryGetValue(TaskHeader, out var header))
            {
                task = Guid.TryParse(header.ToString(), out var g) ? g : Guid.Empty;
                if (!state.CanSpend(task.Value))
                {
                    ctx.Response.Headers["x-meldatra-erro"] = "saldo_insuficiente";
                    Set("saldo", state.BalanceCents);
                    Set("gasto", 0);
                    return Error(402, "saldo_insuficiente", "Saldo insuficiente: a conta está sem créditos para esta tarefa.");
                }
            }

            var message = Answer(req, raw.Length);
            if (task is { } t)
            {
                var usage = message["usage"]!;
                var (charged, spent, balance) = state.Charge(t, Math.Max(1, ((long)usage["input_tokens"]! + (long)usage["output_tokens"]!) / 1000));
                Set("cobrado", charged);
                Set("gasto", spent);
                Set("saldo", balance);
            }
            if (req["stream"]?.GetValueKind() != JsonValueKind.True) return Results.Json(message);
            await Stream(ctx.Response, message);
            return Results.Empty;
        });

        // Upload keeps only the metadata and drops the bytes. No route here lists files or reads
        // one file's metadata, both of which the real Files API offers.
        v1.MapPost("/files", async (HttpRequest r) =>
        {
            if (!r.HasFormContentType || (await r.ReadFormAsync()).Files["file"] is not { } file)
                return Error(400, "invalid_request_error", "Expected multipart form with a 'file' part.");
            var meta = new JsonObject
            {
                ["id"] = "file_stub_" + Guid.NewGuid().ToString("N"), ["type"] = "file",
                ["filename"] = file.FileName, ["mime_type"] = file.ContentType ?? "application/octet-stream",
                ["size_bytes"] = file.Length, ["created_at"] = DateTimeOffset.UtcNow.ToString("o"), ["downloadable"] = false,
            };
            files[(string)meta["id"]!] = meta;
            return Results.Json(meta);
        });
        v1.MapDelete("/files/{id}", (string id) =>
            files.TryRemove(id, out _)
                ? Results.Json(new JsonObject { ["id"] = id, ["type"] = "file_deleted" })
                : Error(404, "not_found_error", "File not found: " + id));
    }

    /// <summary>Messages API error: {"type":"error","error":{"type","message"}}.</summary>
    public static IResult Error(int status, string type, string message) => Results.Json(new JsonObject
    {
        ["type"] = "error",
        ["error"] = new JsonObject { ["type"] = type, ["message"] = message },
    }, statusCode: status);

    /// <summary>
    /// Only model, max_tokens, a non-empty messages array, the last role and tool_result pairing
    /// are checked here. The real Messages API also rejects, for example, an unknown model or a
    /// max_tokens above the model's limit.
    /// </summary>
    private static string? Validate(JsonObject req)
    {
        if (req["model"]?.GetValueKind() != JsonValueKind.String) return "model: Field required";
        if (req["max_tokens"]?.GetValueKind() != JsonValueKind.Number) return "max_tokens: Field required";
        if (req["messages"] is not JsonArray { Count: > 0 } messages) return "messages: at least one message is required";
        // The real API accepts a final assistant message as a prefill and continues from it; this
        // stub refuses any last message whose role is not user.
        if ((string?)messages[^1]?["role"] != "user") return "messages: the last message must have role \"user\"";
        for (var i = 0; i < messages.Count; i++)   // tool_result ids must answer the previous message's tool_use ids
        {
            var uses = i > 0 ? Blocks(messages[i - 1], "tool_use").Select(b => (string?)b["id"]).ToHashSet() : new();
            if (!uses.SetEquals(Blocks(messages[i], "tool_result").Select(b => (string?)b["tool_use_id"])))
                return $"messages.{i}: tool_result blocks must match the tool_use ids of the previous message";
        }
        return null;
    }

    private static IEnumerable<JsonObject> Blocks(JsonNode? message, string type) =>
        (message?["content"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(b => (string?)b["type"] == type);

    /// <summary>The BetaMessage answering <paramref name="req"/>.</summary>
    internal static JsonObject Answer(JsonObject req, int requestChars)
    {
        var last = ((JsonArray)req["messages"]!)[^1]!;
        var results = Blocks(last, "tool_result").ToList();
        var text = (last["content"] is JsonValue v ? (string?)v : Blocks(last, "text").Select(b => (string?)b["text"]).LastOrDefault()) ?? "";
        // A max_tokens below 1 is raised to 1 here, where the real API refuses the request.
        var maxTokens = Math.Max(1, (long)req["max_tokens"]!);

        JsonObject block;
        string stop = "end_turn";
        if (results.Count > 0)
            block = Text("Resultado: " + string.Join("\n", results.Select(ResultText)));
        else if (PickTool(req, text) is { } tool)
        {
            block = new JsonObject
            {
                ["type"] = "tool_use", ["id"] = "toolu_stub_" + Guid.NewGuid().ToString("N"),
                ["name"] = (string)tool["name"]!, ["input"] = ToolInput.Build(tool["input_schema"] as JsonObject, text),
            };
            stop = "tool_use";
        }
        else
            block = Text("Você pediu: " + (text.Length > 0 ? text : "(sem texto)"));

        // A text longer than max_tokens (at 4 chars a token) is cut, as the real API would.
        if (block["text"] is JsonValue tv && ((string)tv!).Length > maxTokens * 4)
        {
            block["text"] = ((string)tv!)[..(int)(maxTokens * 4)];
            stop = "max_tokens";
        }
        var content = new JsonArray(block);
        return new JsonObject
        {
            ["id"] = "msg_stub_" + Guid.NewGuid().ToString("N"), ["type"] = "message", ["role"] = "assistant",
            ["model"] = (string)req["model"]!, ["content"] = content, ["stop_reason"] = stop, ["stop_sequence"] = null,
            ["usage"] = new JsonObject
            {
                ["input_tokens"] = (long)Math.Max(1, requestChars / 4),
                ["output_tokens"] = (long)Math.Max(1, content.ToJsonString().Length / 4),
                ["cache_creation_input_tokens"] = 0, ["cache_read_input_tokens"] = 0, ["service_tier"] = "standard",
            },
            ["container"] = null, ["context_management"] = null,
        };
    }

    private static JsonObject Text(string text) => new() { ["type"] = "text", ["text"] = text };

    private static string ResultText(JsonObject result)
    {
        var body = result["content"] switch
        {
            JsonValue s => (string?)s ?? "",
            JsonArray parts => string.Join("\n", parts.OfType<JsonObject>().Select(p =>
                (string?)p["type"] == "text" ? (string?)p["text"] ?? "" : "[" + (string?)p["type"] + "]")),
            _ => "",
        };
        return result["is_error"]?.GetValueKind() == JsonValueKind.True ? "[erro] " + body : body;
    }

    /// <summary>The custom tool forced by tool_choice, or the one the text names first.</summary>
    private static JsonObject? PickTool(JsonObject req, string text)
    {
        // Tools whose type is not custom, such as server-side tools, are never picked here,
        // whereas the real API can use them.
        var tools = (req["tools"] as JsonArray)?.OfType<JsonObject>()
            .Where(t => t["name"] is JsonValue && ((string?)t["type"] ?? "custom") == "custom").ToList() ?? new();
        var choice = req["tool_choice"] as JsonObject;
        var kind = (string?)choice?["type"] ?? "auto";
        if (kind == "none" || tools.Count == 0) return null;
        // A forced tool name that matches none of the custom tools gives null here, and so a plain
        // text reply. The real API answers such a request with 400 invalid_request_error.
        if (kind == "tool") return tools.FirstOrDefault(t => (string?)t["name"] == (string?)choice!["name"]);
        var named = tools
            .Select(t => (Tool: t, Match: Regex.Match(text, @"(?<![\w])" + Regex.Escape((string)t["name"]!) + @"(?![\w])")))
            .Where(x => x.Match.Success)
            .OrderBy(x => x.Match.Index).ThenByDescending(x => x.Match.Length)
            .Select(x => x.Tool).FirstOrDefault();
        return named ?? (kind == "any" ? tools[0] : null);
    }

    /// <summary>Writes <paramref name="message"/> as the SDK's SSE event sequence.</summary>
    private static async Task Stream(HttpResponse response, JsonObject message)
    {
        // Unlike the real API, this stream sends no ping events, and text and tool input arrive in
        // fixed 24-character deltas rather than as the model produces them.
        response.ContentType = "text/event-stream";
        response.Headers.CacheControl = "no-cache";
        async Task Send(string name, JsonObject data)
        {
            data["type"] = name;
            await response.WriteAsync($"event: {name}\ndata: {data.ToJsonString(StubServer.Json)}\n\n");
            await response.Body.FlushAsync();
        }

        var start = (JsonObject)message.DeepClone();
        start["content"] = new JsonArray();
        start["stop_reason"] = null;
        start["usage"]!["output_tokens"] = 1;
        await Send("message_start", new JsonObject { ["message"] = start });
        var content = (JsonArray)message["content"]!;
        for (var i = 0; i < content.Count; i++)
        {
            var block = (JsonObject)content[i]!;
            var isText = (string?)block["type"] == "text";
            var head = (JsonObject)block.DeepClone();
            if (isText) head["text"] = ""; else head["input"] = new JsonObject();
            await Send("content_block_start", new JsonObject { ["index"] = i, ["content_block"] = head });
            var whole = isText ? (string)block["text"]! : block["input"]!.ToJsonString();
            for (var at = 0; at < whole.Length; at += 24)
            {
                var piece = whole.Substring(at, Math.Min(24, whole.Length - at));
                await Send("content_block_delta", new JsonObject
                {
                    ["index"] = i,
                    ["delta"] = isText
                        ? new JsonObject { ["type"] = "text_delta", ["text"] = piece }
                        : new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = piece },
                });
            }
            await Send("content_block_stop", new JsonObject { ["index"] = i });
        }
        await Send("message_delta", new JsonObject
        {
            ["delta"] = new JsonObject { ["stop_reason"] = (string?)message["stop_reason"], ["stop_sequence"] = null },
            ["usage"] = new JsonObject { ["output_tokens"] = message["usage"]!["output_tokens"]!.DeepClone() },
        });
        await Send("message_stop", new JsonObject());
    }
}

/// <summary>Builds a tool_use input from the user's text and the tool's input_schema.</summary>
internal static class ToolInput
{
    public static JsonObject Build(JsonObject? schema, string text)
    {
        var input = new JsonObject();
        if (schema?["properties"] is not JsonObject props) return input;
        var required = (schema["required"] as JsonArray)?.Select(n => (string?)n).ToHashSet() ?? new();
        foreach (var (name, prop) in props)
        {
            var type = TypeOf(prop);
            var value = Find(text, name, type, prop);
            if (value is null && required.Contains(name)) value = Default(prop, type);
            if (value is not null) input[name] = value;
        }
        return input;
    }

    private static string? TypeOf(JsonNode? prop) => prop?["type"] switch
    {
        JsonValue v => (string?)v,
        JsonArray a => a.Select(n => (string?)n).FirstOrDefault(t => t != "null"),
        _ => prop?["enum"] is not null ? "string" : null,
    };

    /// <summary>The value after <c>"name":</c> or <c>name=</c> in the text, fitted to the type; null if absent.</summary>
    private static JsonNode? Find(string text, string name, string? type, JsonNode? prop)
    {
        var n = Regex.Escape(name);
        var m = Regex.Match(text, "(?:\"" + n + "\"\\s*:|(?<![\\w\"])" + n + "\\s*=)\\s*");
        if (!m.Success) return null;
        var rest = text[(m.Index + m.Length)..];
        JsonNode? found;
        if (type == "number" && Regex.Match(rest, @"^-?\d+,\d+") is { Success: true } comma)
            found = JsonValue.Create(comma.Value);   // decimal comma: 2,5
        else try
        {
            var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(rest), new JsonReaderOptions { AllowMultipleValues = true });
            found = JsonNode.Parse(ref reader);
        }
        catch (JsonException)
        {
            var bare = Regex.Match(rest, @"^[^\s,;)\]}]+").Value;
            if (bare.Length == 0) return null;
            found = JsonValue.Create(bare);
        }
        var value = Fit(found, type, prop);   // outside the enum: treated as absent
        return prop?["enum"] is JsonArray options ? options.FirstOrDefault(o => string.Equals(o?.ToString(), value?.ToString(), StringComparison.OrdinalIgnoreCase))?.DeepClone() : value;
    }

    private static JsonNode? Fit(JsonNode? node, string? type, JsonNode? prop)
    {
        if (node is null) return null;
        var kind = node.GetValueKind();
        var s = kind == JsonValueKind.String ? (string?)node : null;
        switch (type)
        {
            case "string":
                return JsonValue.Create(s ?? node.ToJsonString());
            case "integer":
                if (kind == JsonValueKind.Number && long.TryParse(node.ToJsonString(), out var i)) return i;
                return s is not null && long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out i) ? i : null;
            case "number":
                if (kind == JsonValueKind.Number) return node.DeepClone();
                return s is not null && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
            case "boolean":
                if (kind is JsonValueKind.True or JsonValueKind.False) return node.DeepClone();
                return s?.ToLowerInvariant() switch { "true" or "sim" or "1" => true, "false" or "não" or "nao" or "0" => false, _ => null };
            case "array":
                if (node is JsonArray) return node.DeepClone();
                var item = Fit(node, TypeOf(prop?["items"]), prop?["items"]);
                return item is null ? null : new JsonArray(item);
            case "object":
                return node is JsonObject ? node.DeepClone() : null;
            default:
                return node.DeepClone();
        }
    }

    private static JsonNode? Default(JsonNode? prop, string? type)
    {
        if (prop?["default"] is { } d) return d.DeepClone();
        if (prop?["enum"] is JsonArray { Count: > 0 } e) return e[0]?.DeepClone();
        return type switch
        {
            "string" => "", "integer" or "number" => 0, "boolean" => false,
            "array" => new JsonArray(), "object" => new JsonObject(), _ => null,
        };
    }
}
