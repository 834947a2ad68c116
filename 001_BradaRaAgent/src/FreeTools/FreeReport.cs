/*
 * The report that every free tool produces (diagnosis, cleanup, summary, rooms, norms), the
 * project it is about, the plain-language texts shared by the tools, and the small JSON path
 * reader they use on the host's answers. Paths are dotted ("unused.by_kind", "bounds.size.0"),
 * with numeric parts indexing arrays; a missing step yields null, never an exception.
 */
using System.Globalization;
using System.Text.Json;

namespace BradaRa.Agent.FreeTools;

/// <summary>Projeto a que um relatório pertence: chave estável e título para a tela.</summary>
public sealed record FreeProject(string Key, string Title);

/// <summary>Relatório de uma ferramenta gratuita: itens, tabelas e observações.</summary>
public sealed class FreeReport
{
    public string Kind { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public FreeHostKind Host { get; set; }

    public string ProjectKey { get; set; } = string.Empty;

    public string ProjectTitle { get; set; } = string.Empty;

    public DateTimeOffset CreatedAt { get; set; }

    public List<ReportItem> Items { get; set; } = new();

    public List<ReportTable> Tables { get; set; } = new();

    public List<string> Notes { get; set; } = new();
}

/// <summary>Uma observação do relatório, com nível, o que foi visto e o que fazer.</summary>
public sealed class ReportItem
{
    public string Code { get; set; } = string.Empty;

    public ItemLevel Level { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Detail { get; set; } = string.Empty;

    public string Guidance { get; set; } = string.Empty;

    public List<string> Examples { get; set; } = new();
}

/// <summary>Uma tabela do relatório: título, colunas e linhas de texto.</summary>
public sealed class ReportTable
{
    public string Title { get; set; } = string.Empty;

    public List<string> Columns { get; set; } = new();

    public List<List<string>> Rows { get; set; } = new();
}

/// <summary>Falha de uma ferramenta gratuita, já com o texto para a tela.</summary>
public sealed class FreeToolsException : Exception
{
    public FreeToolsException(string message) : base(message)
    {
    }
}

/// <summary>Textos das ferramentas que mudam com o programa.</summary>
public static class FreeTexts
{
    public static readonly CultureInfo PtBr = CultureInfo.GetCultureInfo("pt-BR");

    /// <summary>Nome do programa.</summary>
    public static string App(FreeHostKind host) => host switch
    {
        FreeHostKind.Revit => "Revit",
        FreeHostKind.AutoCad => "AutoCAD",
        _ => "SketchUp",
    };

    /// <summary>Como o arquivo é chamado: "modelo" ou "desenho".</summary>
    public static string Doc(FreeHostKind host) => host == FreeHostKind.AutoCad ? "desenho" : "modelo";

    /// <summary>O conteúdo que as ferramentas não alteram.</summary>
    public static string Content(FreeHostKind host) => Doc(host);

    public static string Level(ItemLevel level) => level switch
    {
        ItemLevel.Problem => "Problema",
        ItemLevel.Attention => "Atenção",
        ItemLevel.Info => "Informação",
        _ => "OK",
    };

    /// <summary>Número com separadores brasileiros e no máximo duas casas.</summary>
    public static string Number(double value) => value.ToString("#,##0.##", PtBr);

    /// <summary>Área em m², com duas casas.</summary>
    public static string Area(double squareMeters) => squareMeters.ToString("N2", PtBr);

    public static string StaleList(FreeHostKind host)
        => "O " + Doc(host) + " mudou depois que a lista foi gerada. Gere a lista de novo.";

    public static string UndoHint(FreeHostKind host)
        => "Se precisar, desfaça com Ctrl+Z no " + App(host) + ".";
}

/// <summary>Leitura tolerante do JSON que o programa devolve.</summary>
internal static class Json
{
    /// <summary>O elemento no caminho; o próprio elemento para o caminho vazio.</summary>
    public static JsonElement? At(JsonElement e, string path)
    {
        if (path.Length == 0) return e;
        foreach (var part in path.Split('.'))
        {
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty(part, out var child))
                e = child;
            else if (e.ValueKind == JsonValueKind.Array && int.TryParse(part, out var i) && i >= 0 && i < e.GetArrayLength())
                e = e[i];
            else
                return null;
        }
        return e;
    }

    public static string? Str(JsonElement e, string path) => At(e, path) switch
    {
        { ValueKind: JsonValueKind.String } v => v.GetString(),
        { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        { } v => v.GetRawText(),
        null => null,
    };

    public static double? Num(JsonElement e, string path)
        => At(e, path) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : null;

    public static double Num0(JsonElement e, string path) => Num(e, path) ?? 0;

    public static bool? Bool(JsonElement e, string path) => At(e, path) switch
    {
        { ValueKind: JsonValueKind.True } => true,
        { ValueKind: JsonValueKind.False } => false,
        _ => null,
    };

    public static List<JsonElement> Arr(JsonElement e, string path)
        => At(e, path) is { ValueKind: JsonValueKind.Array } v ? v.EnumerateArray().ToList() : new List<JsonElement>();

    public static IEnumerable<JsonProperty> Props(JsonElement e, string path)
        => At(e, path) is { ValueKind: JsonValueKind.Object } v ? v.EnumerateObject().ToList() : new List<JsonProperty>();

    /// <summary>Os textos do array no caminho, até <paramref name="max"/>.</summary>
    public static List<string> Strings(JsonElement e, string path, int max)
        => Arr(e, path).Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? string.Empty : x.GetRawText())
            .Take(max).ToList();
}
