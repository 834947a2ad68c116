/*
 * Data carriers for tools, images, approvals and token usage, plus the limiter for oversized tool
 * content. ToolResultLimiter.Limit first tries to shrink JSON to the largest page of its biggest
 * array that fits, adding paging hints. When that does not apply, it cuts the text and appends a
 * note. TurnUsage.Add folds per-request usage into one running total for a turn.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace BradaRa.Agent;

/// <summary>Descrição de uma ferramenta no formato esperado pelo Messages API.</summary>
public sealed class ToolDefinition
{
    public ToolDefinition(string name, string description, JsonElement inputSchema)
    {
        Name = name;
        Description = description;
        InputSchema = inputSchema;
    }

    public string Name { get; }
    public string Description { get; }
    public JsonElement InputSchema { get; }
}

/// <summary>Resultado de uma execução de ferramenta, devolvido ao modelo no tool_result.</summary>
public sealed class ToolOutcome
{
    public ToolOutcome(string content, bool isError, IReadOnlyList<ToolImage>? images = null)
    {
        Content = content;
        IsError = isError;
        // A null image list becomes an empty array, so Images can always be enumerated.
        Images = images ?? Array.Empty<ToolImage>();
    }

    public string Content { get; }
    public bool IsError { get; }

    /// <summary>Imagens devolvidas ao modelo como bloco image ao lado do texto.</summary>
    public IReadOnlyList<ToolImage> Images { get; }

    /// <summary>
    /// Ok and Error set only the content and the error flag. Images can only come from the second
    /// Ok overload or the constructor.
    /// </summary>
    public static ToolOutcome Ok(string content) => new(content, false);
    public static ToolOutcome Ok(string content, IReadOnlyList<ToolImage> images) => new(content, false, images);
    public static ToolOutcome Error(string content) => new(content, true);
}

/// <summary>Imagem mandada junto do resultado de ferramenta (vai como bloco image no Messages API).</summary>
public sealed class ToolImage
{
    public ToolImage(string mediaType, byte[] data, string? caption = null,
        string? filePath = null, bool showToUser = false)
    {
        MediaType = mediaType;
        Data = data;
        Caption = caption;
        FilePath = filePath;
        ShowToUser = showToUser;
    }

    /// <summary>Tipo MIME (image/png, image/jpeg, image/gif, image/webp).</summary>
    public string MediaType { get; }
    public byte[] Data { get; }

    /// <summary>Legenda curta que identifica a imagem.</summary>
    public string? Caption { get; }

    /// <summary>Caminho de origem (screenshot salvo por ferramenta de UI), se houver.</summary>
    public string? FilePath { get; }

    /// <summary>Imagem pedida para o usuário ver.</summary>
    public bool ShowToUser { get; }
}

/// <summary>
/// Pedido de aprovação de uma ação de escrita. O frontend mostra o cartão e responde
/// sim/não (modo Aprovar) ou mapeia para "aceitar sempre / negar" (modo Auto).
/// </summary>
public sealed class ApprovalRequest
{
    public ApprovalRequest(string title, string details, string? code = null,
        bool allowBulkApproval = true)
    {
        Title = title;
        Details = details;
        Code = code;
        AllowBulkApproval = allowBulkApproval;
    }

    public string Title { get; }
    public string Details { get; }

    /// <summary>Código do que será aplicado, lido pelo humano antes de aprovar.</summary>
    public string? Code { get; }

    /// <summary>Em ações destrutivas individuais, impede aprovar em lote no modo Auto.</summary>
    public bool AllowBulkApproval { get; }
}

/// <summary>
/// Uso de tokens de um turno (um request ou vários somados pelo laço de tools). Campos
/// nulos onde não há informação.
/// </summary>
public sealed class TurnUsage
{
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheWriteTokens { get; set; }
    public int Requests { get; set; }

    /// <summary>Modelo que atendeu o request.</summary>
    public string? ServedByModel { get; set; }

    /// <summary>Tokens de entrada do maior request do lote (tamanho do contexto).</summary>
    public long ContextTokens { get; set; }

    /// <summary>Custo do lote em centavos de US$.</summary>
    public long ChargedCents { get; set; }

    /// <summary>US$ gastos na tarefa (centavos); null quando não informado.</summary>
    public long? TaskSpentCents { get; set; }

    /// <summary>Saldo restante da tarefa (centavos US$); null quando não informado.</summary>
    public long? BalanceCents { get; set; }

    /// <summary>Número do passo neste lote; 0 = não reportou.</summary>
    public int TaskStep { get; set; }

    /// <summary>Resposta truncada (stop_reason=max_tokens): o texto pode estar cortado.</summary>
    public bool Incomplete { get; set; }

    /// <summary>
    /// Token counts, Requests and ChargedCents are summed. For example, Input 100 plus 30 gives
    /// 130.
    /// </summary>
    public void Add(TurnUsage other)
    {
        InputTokens += other.InputTokens;
        OutputTokens += other.OutputTokens;
        CacheReadTokens += other.CacheReadTokens;
        CacheWriteTokens += other.CacheWriteTokens;
        Requests += other.Requests;
        // ServedByModel, TaskSpentCents and BalanceCents take the incoming value only when it is
        // non-null, so a request without a balance keeps the last known one. ContextTokens takes
        // the incoming value whenever it is positive.
        ServedByModel = other.ServedByModel ?? ServedByModel;
        if (other.ContextTokens > 0) ContextTokens = other.ContextTokens;
        ChargedCents += other.ChargedCents;
        TaskSpentCents = other.TaskSpentCents ?? TaskSpentCents;
        BalanceCents = other.BalanceCents ?? BalanceCents;
        // TaskStep keeps the highest step seen. Incomplete stays true once any request was
        // truncated.
        TaskStep = Math.Max(TaskStep, other.TaskStep);
        Incomplete |= other.Incomplete;
    }
}

/// <summary>
/// Teto de tamanho do conteúdo de ferramentas antes de entrar em `messages`: resultados de
/// leitura reaparecem em todo request, então cada um é limitado.
/// </summary>
public static class ToolResultLimiter
{
    public const int CharsPerToken = 3;
    public static string? Limit(string? content, int maxChars)
    {
        // Null or short content is returned unchanged.
        if (content is null || content.Length <= maxChars) return content;
        // TryLimitJson returns null for non-JSON input, JSON with no non-empty array, or a page
        // that cannot fit even with zero items. Each of these falls back to the plain cut.
        return TryLimitJson(content, maxChars) ?? CutText(content, maxChars);
    }

    private static string CutText(string content, int maxChars)
    {
        // About 300 characters are reserved for the note. With 10,000 characters and maxChars
        // 1,000, 700 are kept and 9,300 are reported as omitted. If maxChars is under 300, nothing
        // is kept.
        var keep = Math.Max(0, maxChars - 300);
        var omitted = content.Length - keep;
        return content[..keep] + $"\n... [resultado limitado a ~8.000 tokens: {omitted} caracteres omitidos. " +
            "Peça a página seguinte (offset) ou use um filtro.]";
    }

    /// <summary>
    /// Respostas JSON grandes viram a maior página que cabe no teto, com aviso e avanço de página.
    /// Conteúdo sem um array a limitar → null (corte de texto).
    /// </summary>
    private static string? TryLimitJson(string content, int maxChars)
    {
        JsonNode? root;
        try { root = JsonNode.Parse(content); }
        catch (JsonException) { return null; }

        JsonObject rootObj;
        string[] path;
        // A top-level array is wrapped in an object under "itens" so paging fields can be
        // attached. The result is then an object, not a bare array.
        if (root is JsonArray topArray)
        {
            rootObj = new JsonObject { ["itens"] = topArray };
            path = new[] { "itens" };
        }
        else if (root is JsonObject obj && FindLargestArrayPath(obj) is { Length: > 0 } found)
        {
            rootObj = obj;
            path = found;
        }
        else return null;

        JsonNode? node = rootObj;
        foreach (var key in path) node = (node as JsonObject)?[key];
        // An empty array cannot be shortened further, so the text cut is used instead.
        if (node is not JsonArray items || items.Count == 0) return null;

        var n = items.Count;
        string Render(int k)
        {
            // Every trial clones the whole root, so measuring one size never alters the items or
            // the layout used by the next trial.
            var node = (JsonObject)rootObj.DeepClone();
            // For a two-part path, the array's parent is the nested object. Paging fields are
            // looked for there first and then at the root.
            var target = path.Length == 2 ? (JsonObject)node[path[0]]! : node;
            var sub = new JsonArray();
            for (var i = 0; i < k; i++) sub.Add(items[i]?.DeepClone());
            target[path[^1]] = sub;
            node["omitidos"] = n - k;
            // Paging applies only when "offset" holds an integer. With offset 200 and k 50,
            // next_offset becomes 250, and the notice asks for offset=250. "returned" is updated
            // only if it already exists.
            JsonObject? paging = target["offset"] is JsonValue v && v.TryGetValue<long>(out _) ? target
                : node["offset"] is JsonValue v2 && v2.TryGetValue<long>(out _) ? node : null;
            if (paging is not null)
            {
                var offset = paging["offset"]!.GetValue<long>();
                if (paging["returned"] is not null) paging["returned"] = k;
                paging["next_offset"] = offset + k;
                node["aviso"] = $"há mais {n - k} itens; peça a página seguinte com offset={offset + k} " +
                    "ou use um filtro para ver o restante";
            }
            else node["aviso"] = $"há mais {n - k} itens; peça menos itens por chamada (ou use um filtro) para ver o restante";
            return node.ToJsonString(Options);
        }

        // If even a page with no items is over the limit, JSON paging is abandoned.
        if (Render(0).Length > maxChars) return null;
        // Maior k que cabe: se k+1 cabe, k também cabe (monotônico).
        int lo = 0, hi = n - 1;
        while (lo < hi)
        {
            // mid rounds up, so lo = mid always moves forward and the loop ends. With n = 100, the
            // first probe is 50. The search never tries all n items.
            var mid = (lo + hi + 1) / 2;
            if (Render(mid).Length <= maxChars) lo = mid; else hi = mid - 1;
        }
        return Render(lo);
    }

    /// <summary>
    /// Only arrays at the top level or one object below are candidates. The strict &gt; keeps the
    /// first of equal-sized arrays. Because bestCount starts at 0, empty arrays are never chosen,
    /// and an empty path means there is nothing to page.
    /// </summary>
    private static string[] FindLargestArrayPath(JsonObject obj)
    {
        var best = Array.Empty<string>();
        var bestCount = 0;
        foreach (var prop in obj)
        {
            if (prop.Value is JsonArray arr && arr.Count > bestCount)
            {
                best = new[] { prop.Key };
                bestCount = arr.Count;
            }
            else if (prop.Value is JsonObject nested)
            {
                foreach (var inner in nested)
                    if (inner.Value is JsonArray a && a.Count > bestCount)
                    {
                        best = new[] { prop.Key, inner.Key };
                        bestCount = a.Count;
                    }
            }
        }
        return best;
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
